/*
 * Converts expiry settings into a time-to-live in whole seconds. The input is either a positive
 * integer count or an absolute moment, given as Unix seconds or as a date string read as UTC.
 */
namespace CalneVia.Infrastructure.Caching.Helper;


public static class TtlResolver
{
    public static int FromExpiresIn(string value)
    {
        // Zero, negative or non-numeric input throws.
        if (!int.TryParse(value, out var seconds) || seconds <= 0)
            throw new FormatException($"Invalid expiresIn value: {value}");

        return seconds;
    }

    public static int FromExpiresAt(string value)
    {
        DateTime expiresAt;

        if (long.TryParse(value, out var unixSeconds))
        {
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
        }
        else if (!DateTime.TryParse(
                     value,
                     System.Globalization.CultureInfo.InvariantCulture,
                     System.Globalization.DateTimeStyles.AdjustToUniversal |
                     System.Globalization.DateTimeStyles.AssumeUniversal,
                     out expiresAt))
        {
            throw new FormatException($"Invalid expiresAt format: {value}");
        }

        // Fractional seconds are truncated. A moment 30 seconds past gives -30, which is clamped
        // to 0.
        var diff = (int)(expiresAt - DateTime.UtcNow).TotalSeconds;
        return diff > 0 ? diff : 0;
    }
}

using System.Text.RegularExpressions;

namespace CalneVia.Infrastructure.Utility;

public static class VersionExtractor
{
    /// <summary>
    /// N of a "/vN/" segment of the URL (also at its end), else 0.
    /// </summary>
    public static int GetMajorVersionFromUrl(string url)
    {
        var match = Regex.Match(url ?? string.Empty, @"/v(\d+)(?=/|$|\?)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        return match.Success && int.TryParse(match.Groups[1].Value, out var version) ? version : 0;
    }

    /// <summary>
    /// "2.1.0" gives 2; a blank or unreadable version gives 0.
    /// </summary>
    public static int GetMajorVersion(string versionNumber)
    {
        if (string.IsNullOrWhiteSpace(versionNumber))
        {
            return 0;
        }

        var major = versionNumber.Trim().TrimStart('v', 'V').Split('.')[0];
        return int.TryParse(major, out var version) ? version : 0;
    }
}

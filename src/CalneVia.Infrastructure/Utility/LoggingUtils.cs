using System.Text.RegularExpressions;
using CalneVia.Application;

namespace CalneVia.Infrastructure.Utility;

public static class LoggingUtils
{
    private static readonly Regex SensitiveValue = new(
        $"\"({string.Join("|", Constants.SensitiveKeys.Select(Regex.Escape))})\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|[^,}}\\]]+)",
        RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Hides the values of the sensitive keys in JSON text and drops line breaks.
    /// </summary>
    public static string SanitizeForLog(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var masked = SensitiveValue.Replace(text, match => $"\"{match.Groups[1].Value}\":\"***\"");
        return masked.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }
}

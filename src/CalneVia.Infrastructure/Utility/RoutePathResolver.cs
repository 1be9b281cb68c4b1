using System.Text.RegularExpressions;

namespace CalneVia.Infrastructure.Utility;

public static class RoutePathResolver
{
    private const string CatchAll = "{**catch-all}";

    /// <summary>
    /// Matches a route pattern such as "/files/{id}/{**catch-all}" against a path (with its query)
    /// and returns { "**catch-all": the rest of the path }, or an empty dictionary if it does not
    /// match.
    /// </summary>
    public static Dictionary<string, string> MatchCatchAll(string pattern, string fullPath)
    {
        var result = new Dictionary<string, string>();
        var index = pattern.IndexOf(CatchAll, StringComparison.Ordinal);
        if (index < 0)
        {
            return result;
        }

        var prefix = Regex.Replace(Regex.Escape(pattern[..index]), @"\\\{[^/]*?}", "[^/]+");
        var match = Regex.Match(fullPath, $"^{prefix}(?<rest>.*)$", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        if (match.Success)
        {
            result["**catch-all"] = match.Groups["rest"].Value;
        }

        return result;
    }

    public static string SubstituteCatchAll(string forwardPath, string value)
    {
        return forwardPath.Replace(CatchAll, value);
    }
}

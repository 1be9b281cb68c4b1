using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Utility;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
    public static class ForwardPathTransformer
    {
        private static readonly ILogger _logger = new Logger(typeof(ForwardPathTransformer));

        /// <summary>
        /// Transforms forward path by resolving JSONata expressions and catch-all wildcard
        /// in one pass. Only generates final request URI — prefix logic handled by MakeDestinationAddress.
        /// </summary>
        public static async Task<string> TransformForwardPath(HttpContext originalContext,
       KeyValuePair<string, Forward> forward, Route routeConfig, string requestTransformContext)
        {
            try
            {
                // The configured forward path is the template. The route pattern decides whether a
                // catch-all segment is substituted.
                string rawPath = forward.Value.forward.path;
                string routePattern = routeConfig.request.path;

                // Resolve catch-all if exists
                if (routePattern.Contains("{**catch-all}"))
                {
                    // Matched against PathBase, Path and query string together.
                    var fullRequestPath = $"{originalContext.Request.PathBase}{originalContext.Request.Path}{originalContext.Request.QueryString}";

                    var match = RoutePathResolver.MatchCatchAll(routePattern, fullRequestPath);
                    string catchAll = match.TryGetValue("**catch-all", out var val) ? val : string.Empty;

                    rawPath = RoutePathResolver.SubstituteCatchAll(rawPath, catchAll);
                }

                // Only $.-prefixed dotted names are evaluated, e.g. /users/$.body.id becomes
                // /users/42. Quotes are trimmed and the value is escaped as one segment, so its own
                // '/', '?' or '&' stay data. An empty, "undefined", "." or ".." or failing result
                // becomes an empty segment. The regex times out after one second.
                var regex = new Regex(@"\$\.[a-zA-Z0-9_.]+", RegexOptions.None, TimeSpan.FromSeconds(1));
                string path = regex.Replace(rawPath, match =>
                {
                    try
                    {
                        var result = JsonataTransformationHelper.TransformJson(
                            requestTransformContext, match.Value)
                            .Trim('"');
                        return string.IsNullOrEmpty(result) || result is "undefined" or "." or ".." ? string.Empty : Uri.EscapeDataString(result);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Failed to evaluate JSONata expression: {match.Value} :{ex}");
                        return string.Empty;
                    }
                });

                // Collapses repeated slashes not preceded by a colon, so a scheme's // survives:
                // /a//b becomes /a/b.
                path = Regex.Replace(path, @"(?<!:)//+", "/");

                // Clean trailing query params (defensive cleanup)
                var parts = path.Split('?', 2);
                // Drops pairs without '=' or with an empty, "undefined" or "null" value, e.g.
                // ?a=1&b=&c=null&d becomes ?a=1. The '?' goes too if nothing remains.
                if (parts.Length == 2)
                {
                    var pathOnly = parts[0];
                    var queryParams = parts[1]
                        .Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Where(p => !string.IsNullOrWhiteSpace(p) && p.Contains('='))
                        .Select(p =>
                        {
                            var kv = p.Split('=', 2);
                            return (kv.Length == 2 && !string.IsNullOrWhiteSpace(kv[1]) && kv[1] != "undefined" && kv[1] != "null")
                                ? $"{kv[0]}={kv[1]}"
                                : null;
                        })
                        .Where(q => q != null);

                    var queryString = string.Join('&', queryParams);
                    path = string.IsNullOrEmpty(queryString) ? pathOnly : $"{pathOnly}?{queryString}";
                }

                // Trailing slashes are trimmed except for the root "/".
                if (path.Length > 1 && path.EndsWith('/'))
                { path = path.TrimEnd('/'); }
                return path;
            }

            catch (Exception ex)
            {
                _logger.Error("Error in TransformForwardPath", ex);
                // Any failure returns the configured path untransformed, so its placeholders are
                // forwarded as written.
                return forward.Value.forward.path;
            }
        }
    }
}

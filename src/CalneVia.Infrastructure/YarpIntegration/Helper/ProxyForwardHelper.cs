/*
 * Builds and routes step requests derived from an incoming request. CreateStepContext copies the
 * caller's request into a fresh HttpContext aimed at a new path, re-encoding form and multipart
 * bodies into memory. ResolveCluster and PickDestination then choose a cluster and one of its
 * destinations through YARP load-balancing policies, keeping per-cluster and per-destination state
 * in dictionaries that persist across calls. BuildDestinationUri joins the chosen address with the
 * path. The static helpers pick a cluster id from version mappings or a route by template,
 * ParseResponseContent wraps non-JSON replies, and ExtractRequestConditionValue evaluates a
 * JSONata condition.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Utility;
using Drarano.Core.Interfaces;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.LoadBalancing;
using Yarp.ReverseProxy.Model;

namespace CalneVia.Infrastructure.YarpIntegration.Helper
{
    public class ProxyForwardHelper
    {
        private readonly ILogger _logger;
        /// <summary>
        /// One ClusterState per cluster id, reused on every pick, so any state a policy attaches to
        /// it carries over between calls.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClusterState> _clusterStates = new();
        /// <summary>
        /// Per cluster id, a map of destination id to DestinationState, so the policy receives the
        /// same state objects on each call.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DestinationState>> _destinationStates = new();
        private readonly IDictionary<string, ILoadBalancingPolicy> _loadBalancingPolicies;

        public ProxyForwardHelper(ILogger logger, IEnumerable<ILoadBalancingPolicy> loadBalancingPolicies)
        {
            _logger = logger.GetInstance(typeof(CustomProxyConfigProvider));
            // Keys are the type name without "LoadBalancingPolicy", e.g.
            // PowerOfTwoChoicesLoadBalancingPolicy becomes "PowerOfTwoChoices", matching the names
            // used in cluster config; two policies with the same type name make ToDictionary
            // throw.
            _loadBalancingPolicies = loadBalancingPolicies.ToDictionary(p => p.GetType().Name.Replace("LoadBalancingPolicy", ""));
        }

        /// <summary>
        /// Carries over the method, scheme, host, path base, content type, user, remote IP and
        /// Cookie header; no other headers are copied. A body is set only for urlencoded or
        /// multipart forms, so other bodies such as JSON are not carried into the step request.
        /// </summary>
        public async Task<HttpContext> CreateStepContext(HttpContext originalContext, string targetPath)
        {
            var resolvedPath = targetPath;
            var resolvedQueryString = string.Empty;

            // Splits at the first '?', so "/a/b?x=1" gives path "/a/b" and query "?x=1"; the query
            // keeps its leading '?' as QueryString requires. Both parts are escaped as in a URI.
            var queryIndex = targetPath.IndexOf('?');
            if (queryIndex >= 0)
            {
                resolvedPath = targetPath[..queryIndex];
                resolvedQueryString = targetPath[queryIndex..];
            }

            var stepContext = new DefaultHttpContext
            {
                Request =
                {
                    Method = originalContext.Request.Method,
                    Scheme = originalContext.Request.Scheme,
                    Host = originalContext.Request.Host,
                    PathBase = originalContext.Request.PathBase,
                    Path = PathString.FromUriComponent(resolvedPath),
                    QueryString = new QueryString(resolvedQueryString),
                    ContentType = originalContext.Request.ContentType,
                },
                User = originalContext.User,
            };

            if (originalContext.Request.ContentType is { } contentType)
            {
                if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    var form = await originalContext.Request.ReadFormAsync();
                    // Key and value are escaped; a field with several values is joined into one
                    // string before escaping.
                    var formString = string.Join("&", form.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));
                    // ContentLength is the UTF-8 byte count, e.g. "a=1&b=2" gives 7.
                    var bytes = System.Text.Encoding.UTF8.GetBytes(formString);
                    stepContext.Request.ContentLength = bytes.Length;
                    stepContext.Request.Body = new MemoryStream(bytes);
                }
                else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    // The original boundary is reused so the rebuilt body matches the Content-Type
                    // copied onto the step request; RemoveQuotes turns a quoted boundary "abc"
                    // into abc.
                    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(contentType).Boundary).Value;
                    var multipart = new MultipartFormDataContent(boundary);
                    var form = await originalContext.Request.ReadFormAsync();

                    foreach (var kvp in form)
                    {
                        multipart.Add(new StringContent(kvp.Value), kvp.Key);
                    }

                    foreach (var file in form.Files)
                    {
                        // Each file is buffered whole in memory and rewound to position 0 so
                        // StreamContent reads it from the start.
                        var stream = new MemoryStream();
                        await file.CopyToAsync(stream);
                        stream.Position = 0;
                        var streamContent = new StreamContent(stream);
                        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType);
                        multipart.Add(streamContent, file.Name, file.FileName);
                    }

                    // The serialized multipart body is rewound so readers start at its first byte,
                    // and ContentLength is its full length.
                    var ms = new MemoryStream();
                    await multipart.CopyToAsync(ms);
                    ms.Position = 0;

                    stepContext.Request.Body = ms;
                    stepContext.Request.ContentLength = ms.Length;
                }
            }

            stepContext.Connection.RemoteIpAddress = originalContext.Connection.RemoteIpAddress;

            // The client's Cookie header is copied as sent, because the parsed cookies hold
            // decoded values.
            if (originalContext.Request.Cookies.Count > 0)
            {
                stepContext.Request.Headers["Cookie"] = originalContext.Request.Headers["Cookie"];
            }

            return stepContext;
        }

        /// <summary>
        /// Matches ClusterId exactly and case-sensitively; logs and throws
        /// InvalidOperationException when no cluster matches.
        /// </summary>
        public ClusterConfig ResolveCluster(IProxyConfig proxyConfig, string clusterId)
        {
            var cluster = proxyConfig.Clusters.FirstOrDefault(c => c.ClusterId == clusterId);
            if (cluster != null)
            {
                return cluster;
            }

            _logger.Error($"Cluster '{clusterId}' not found");
            throw new InvalidOperationException("Cluster not found");
        }

        /// <summary>
        /// Syncs the cached destination map with the cluster's current destinations, adding new ids
        /// and dropping removed ones, then hands the policy the states in config order. Throws for
        /// a null cluster or no destinations.
        /// </summary>
        public DestinationState PickDestination(HttpContext context, ClusterConfig cluster)
        {
            if (cluster?.Destinations == null || cluster.Destinations.Count == 0)
            {
                throw new InvalidOperationException("No available destinations");
            }

            // The map is built on first use of the cluster id; under concurrent calls the factory
            // may run more than once, but only one map is stored.
            var destinationMap = _destinationStates.GetOrAdd(cluster.ClusterId, _ =>
            {
                var map = new ConcurrentDictionary<string, DestinationState>();
                foreach (var kvp in cluster.Destinations)
                {
                    map[kvp.Key] = new DestinationState(kvp.Key, new DestinationModel(kvp.Value));
                }
                return map;
            });

            // TryAdd keeps existing states and adds only ids that are new since the map was built.
            foreach (var kvp in cluster.Destinations)
            {
                destinationMap.TryAdd(kvp.Key, new DestinationState(kvp.Key, new DestinationModel(kvp.Value)));
            }

            var currentIds = cluster.Destinations.Select(d => d.Key).ToHashSet();

            // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this loop
            // is allowed.
            foreach (var existingKey in destinationMap.Keys)
            {
                if (!currentIds.Contains(existingKey))
                {
                    destinationMap.TryRemove(existingKey, out _);
                    _logger.Info($"Removed stale destination: {existingKey} from Cluster: {cluster.ClusterId}");
                }
            }

            var availableDestinations = cluster.Destinations
                .Where(d => destinationMap.ContainsKey(d.Key))
                .Select(d => destinationMap[d.Key])
                .ToList();

            if (availableDestinations.Count == 0)
            {
                throw new InvalidOperationException("No available destinations");
            }

            // A null or empty policy name falls back to YARP's PowerOfTwoChoices name.
            var policyName = string.IsNullOrEmpty(cluster.LoadBalancingPolicy)
                ? LoadBalancingPolicies.PowerOfTwoChoices
                : cluster.LoadBalancingPolicy;

            if (_loadBalancingPolicies.TryGetValue(policyName, out var policy))
            {
                var state = _clusterStates.GetOrAdd(cluster.ClusterId, id => new ClusterState(id));
                return policy.PickDestination(context, state, availableDestinations);
            }

            _logger.Warn($"Policy '{policyName}' not found, using default");
            // An unknown name falls back to the first entry in the policy dictionary; if no
            // policies were registered, First throws InvalidOperationException.
            var defaultPolicy = _loadBalancingPolicies.First().Value;
            var defaultState = _clusterStates.GetOrAdd(cluster.ClusterId, id => new ClusterState(id));
            return defaultPolicy.PickDestination(context, defaultState, availableDestinations);
        }

        public static Uri BuildDestinationUri(DestinationState destination, string targetPath)
        {
            var baseUri = destination?.Model.Config.Address.TrimEnd('/');
            var path = targetPath.TrimStart('/');
            return new Uri($"{baseUri}/{path}");
        }

        /// <summary>
        /// Any parse failure, including an empty string, yields {"rawContent": content} instead of
        /// throwing.
        /// </summary>
        public JsonNode ParseResponseContent(string content, int statusCode, string stepId)
        {
            try
            {
                return JsonNode.Parse(content);
            }
            catch
            {
                _logger.Warn($"Non-JSON response from step '{stepId}'");
                return new JsonObject { ["rawContent"] = content };
            }
        }
        /// <summary>
        /// Candidates must match the service type; subtype and protocol are checked only when
        /// given. Their minServiceVersion must be at least the requested one. With a condition
        /// value they need a matching value plus a field name, and without one they need neither.
        /// The highest minServiceVersion wins, e.g. requested 2 with mappings at 1, 2, 3 picks 3;
        /// ties keep list order. Throws ArgumentException when none qualify.
        /// </summary>
        public static string ResolveClusterIdForVersion(
            string serviceName,
            int minServiceVersion,
            string serviceSubType,
           IReadOnlyList<ClusterVersionMapping> Mappings,
            string? protocol = null,
             string? conditionValue = null)
        {
            var filterBySubtype = !string.IsNullOrWhiteSpace(serviceSubType);
            var filterByProtocol = !string.IsNullOrWhiteSpace(protocol);
            var filterByCondition = !string.IsNullOrWhiteSpace(conditionValue);

            var mapping = Mappings
                .Where(m =>
                    m.ServiceType.Equals(serviceName, StringComparison.OrdinalIgnoreCase) &&
                    (!filterBySubtype || m.ServiceSubType.Equals(serviceSubType, StringComparison.OrdinalIgnoreCase)) &&
                    (!filterByProtocol || string.Equals(m.Protocol, protocol, StringComparison.OrdinalIgnoreCase)) &&
                    m.minServiceVersion >= minServiceVersion &&
                    (!filterByCondition
                        ? string.IsNullOrWhiteSpace(m.ConditionFieldName) && string.IsNullOrWhiteSpace(m.ConditionValue)
                        : !string.IsNullOrWhiteSpace(m.ConditionFieldName) &&
                          !string.IsNullOrWhiteSpace(m.ConditionValue) &&
                          string.Equals(m.ConditionValue, conditionValue, StringComparison.OrdinalIgnoreCase))
                )
                .OrderByDescending(m => m.minServiceVersion)
                .ToList()
                .FirstOrDefault();

            return mapping?.ClusterId ?? throw new ArgumentException(
                $"No suitable cluster mapping found for service '{serviceName}', subtype '{serviceSubType}', protocol '{protocol}', version >= {minServiceVersion}, condition value '{conditionValue}'");
        }

        /// <summary>
        /// Routes are tried deepest first by slash count, with catch-all templates after others of
        /// the same depth. For example "/orders/{id}" beats "/orders/{**catch-all}" for GET
        /// /orders/5. Returns null when no route has the method (ignoring case) and a matching
        /// template.
        /// </summary>
        public static Route? GetRouteConfigForRequest(ServiceModel serviceModel, string IncomingMethod, string IncomingPath)
        {
            return serviceModel.routes
                           .OrderByDescending(r => r.request.path.Count(c => c == '/'))
                           .ThenBy(r => r.request.path.Contains("{**catch-all}") ? 1 : 0)
                           .FirstOrDefault(r =>
                               r.request.methods.Contains(IncomingMethod, StringComparer.OrdinalIgnoreCase) &&
                               IsMatch(r.request.path, IncomingPath));
        }
        /// <summary>
        /// The template is parsed on every call with no defaults, and the query string is dropped
        /// before matching.
        /// </summary>
        public static bool IsMatch(string template, string requestPath)
        {
            var matcher = new Microsoft.AspNetCore.Routing.Template.TemplateMatcher(
                Microsoft.AspNetCore.Routing.Template.TemplateParser.Parse(template),
                new Microsoft.AspNetCore.Routing.RouteValueDictionary());

            var values = new Microsoft.AspNetCore.Routing.RouteValueDictionary();
            var cleanedPath = requestPath.Split('?')[0];

            return matcher.TryMatch(cleanedPath, values);
        }

        /// <summary>
        /// Only the text after the first '=' is evaluated as a JSONata expression against the
        /// request context; the left side is ignored. Returns null for a blank condition, no '=',
        /// an empty or "undefined" result, or any exception, which is logged.
        /// </summary>
        public string? ExtractRequestConditionValue(string condition, string requestTransformContext)
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                return null;
            }

            try
            {
                // Example: "$.body.data.category=$.body.data.category"
                var parts = condition.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                {
                    return null;
                }
                var jsonataExpression = parts[1].Trim();
                // Trim removes quotes at both ends, so a JSON string result "\"books\"" becomes
                // books.
                var value = JsonataTransformationHelper.TransformJson(requestTransformContext, jsonataExpression)?.Trim('\"');

                if (string.IsNullOrEmpty(value) || value == "undefined")
                {
                    return null;
                }
                return value;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to evaluate condition '{condition}': {ex.Message}");
                return null;
            }
        }
    }
}

/*
 * Turns the proxy's route rules and the service instances discovered for each service type into
 * YARP cluster configurations, one for each version band. GenerateClusterConfigs flattens every
 * forward rule from the config provider and groups the rules by service type, subtype, protocol
 * and condition field. It then narrows the discovered instances by subtype and, when a condition
 * is set, by that field's live value. For each instance group, GetClusterAddresses picks one
 * address per instance and works out its major version, and the distinct minimum versions are
 * walked from highest to lowest. Alongside the clusters it rebuilds a static list of
 * cluster-to-version mappings shared by every loader instance, while the load-balancing policy and
 * request timeout come from the AppSettings section.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using CalneVia.Application.Models;
using CalneVia.Contracts.Models;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Utility;
using CalleTo.Model;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Forwarder;

namespace CalneVia.Infrastructure.YarpIntegration.Helper
{

    public class YarpClusterConfigLoader : IYarpClusterConfigLoader
    {
        /// <summary>
        /// Only reassigned, never changed in place, at the end of a successful
        /// GenerateClusterConfigs run. Because it is static, every loader instance and any reader
        /// of ClusterMappings sees the last successful build.
        /// </summary>
        private static List<ClusterVersionMapping> _clusterMappings = new List<ClusterVersionMapping>();


        /// <summary>
        /// The exact, case-sensitive names accepted for AppSettings:LoadBalancingPolicy. Any other
        /// spelling, such as "roundrobin", falls back to PowerOfTwoChoices.
        /// </summary>
        private static readonly HashSet<string> ValidPolicies = new HashSet<string>
        {
            "FirstAlphabetical",
            "Random",
            "RoundRobin",
            "LeastRequests",
            "PowerOfTwoChoices"
        };

        private IConfiguration _configuration;
        private readonly Drarano.Core.Interfaces.ILogger _logger;
        /// <summary>
        /// Forwarder activity timeout in milliseconds, applied to every generated cluster.
        /// </summary>
        private readonly int ActivityTimeout;



        public YarpClusterConfigLoader(Drarano.Core.Interfaces.ILogger logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _logger = logger.GetInstance(typeof(YarpClusterConfigLoader));
            // ProxyRequestTimeout is read as whole milliseconds. A missing or non-integer value
            // such as "15s" falls back to 15000, which is 15 seconds.
            ActivityTimeout = int.TryParse(_configuration.GetSection("AppSettings")?["ProxyRequestTimeout"], out int value) ? value : 15000;
        }

        /// <summary>
        /// Hands out the static list without copying it. Since each build swaps in a new list
        /// instead of changing the old one, a caller holding a reference keeps a stable snapshot.
        /// </summary>
        public static IReadOnlyList<ClusterVersionMapping> ClusterMappings => _clusterMappings;

        public List<ClusterConfig> GenerateClusterConfigs(ConcurrentDictionary<string, List<AddressModel>> services, IYarpConfigProvider configProvider)
        {
            // Returning here, before configProvider is read, leaves the previous ClusterMappings
            // in place, so an empty discovery result does not clear them.
            if (services == null || services.Count == 0)
            {
               _logger.Warn("No service instances found.");
                return new List<ClusterConfig>();
            }

            _logger.Info("Starting to generate cluster configurations.");

            var clusters = new List<ClusterConfig>();
            // Resolved once per call, so every cluster in one build shares the same policy.
            var loadBalancingPolicy = GetLoadBalancingPolicy(_configuration);

            try
            {
                // Flattens each forward entry of every route into one row, using the entry's
                // dictionary key as the service type; a route without forwards adds nothing. Only
                // the condition's field name takes part in the grouping, so rules that test the
                // same field with different values, or differ only in minimum version, land in one
                // group.
                var subtypesAndMinServiceVersion = (from serviceModel in configProvider.ServiceModels
                                                    from route in serviceModel.Value.routes
                                                    from forward in route.forward ?? Enumerable.Empty<Dictionary<string, Forward>>()
                                                    from kv in forward
                                                    let condition = kv.Value.forward?.condition ?? string.Empty
                                                    let conditionFieldName = ParseConditionFieldName(condition)
                                                    select new AvailableRoutes
                                                    {
                                                        MinProductVersion = kv.Value.minServiceVersion,
                                                        ServiceType = kv.Key,
                                                        ServiceSubType = !string.IsNullOrWhiteSpace(kv.Value.serviceSubtype)
                                                                             ? kv.Value.serviceSubtype
                                                                             : "default",
                                                        Protocol = kv.Value.forward?.protocol ?? string.Empty,
                                                        ConditionFieldName = conditionFieldName,
                                                        Condition = condition,
                                                    })
                              .ToList()
                              .GroupBy(x => new { x.ServiceType, x.ServiceSubType, x.Protocol, x.ConditionFieldName });

                // _clusterMappings is static and shared by every loader instance. The new list is
                // filled aside and swapped in whole at the end, so readers of ClusterMappings see
                // the old list or the new one, and a failed build leaves the old one.
                var clusterMappings = new List<ClusterVersionMapping>();

                foreach (var routeConfig in subtypesAndMinServiceVersion)
                {
                    string serviceType = routeConfig.Key.ServiceType;
                    string serviceSubType = routeConfig.Key.ServiceSubType;
                    string protocol = routeConfig.Key.Protocol;
                    string conditionFieldName = routeConfig.Key.ConditionFieldName;

                    // A rule group whose service type has no discovered instances is skipped with
                    // a warning and produces no cluster.
                    if (!services.TryGetValue(serviceType, out var service) || service.Count == 0)
                    {
                        _logger.Warn("No service instances found for service type: " + serviceType);
                        continue;
                    }

                    // The "default" subtype, which rules with a blank subtype also get, keeps
                    // every instance of the type whatever its own ServiceSubType is. Any other
                    // subtype is matched case-insensitively.
                    var filteredServices = (serviceSubType == "default")
                        ? service
                        : service.Where(x =>
                            string.Equals(x.ServiceSubType, serviceSubType, StringComparison.OrdinalIgnoreCase))
                                 .ToList();

                    if (filteredServices.Count == 0)
                    {
                        _logger.Warn("No service instances found for service type: " + serviceType + " and subtype: " + serviceSubType);
                        continue;
                    }

                    // Group instances by condition value if condition field name is present
                    IEnumerable<(string? ConditionValue, List<AddressModel> Instances)> instanceGroups;
                    
                    if (!string.IsNullOrWhiteSpace(conditionFieldName))
                    {
                        // Instances are grouped by the live value of the condition field, not by
                        // the value written in the condition string. Each distinct value produces
                        // its own set of clusters; null and empty form one group.
                        instanceGroups = filteredServices
                            .GroupBy(instance => GetConditionFieldValue(instance, conditionFieldName) ?? string.Empty)
                            .Select(g => (ConditionValue: g.Key, Instances: g.ToList()));
                    }
                    else
                    {
                        // Without a condition there is a single group with a null value, which
                        // keeps any condition value out of the cluster ID.
                        instanceGroups = new[] { (ConditionValue: (string?)null, Instances: filteredServices) };
                    }

                    // Generate cluster for each group (or one for all if no condition)
                    foreach (var group in instanceGroups)
                    {
                        
                        // Instances with no usable address for the protocol drop out here, so a
                        // group can yield fewer addresses than it has instances.
                        var clusterAddresses = GetClusterAddresses(group.Instances, protocol);
                        // Exclusive upper bound for the next band. It moves only after a cluster
                        // has actually been created.
                        int? previousVersion = null;

                        // Distinct minimum versions of this rule group, highest first. Example:
                        // minimums 3 and 1 with addresses at versions 4, 3, 2 and 1 give a band
                        // for 3 that uses only the version-4 addresses. The band for 1 is then
                        // limited to versions below 3, so it uses only version 2, and versions 3
                        // and 1 get no cluster.
                        foreach (var key in routeConfig.Select(x => new { x.ServiceType, x.ServiceSubType, x.MinProductVersion })
                                                    .GroupBy(x => new { x.ServiceType, x.ServiceSubType, x.MinProductVersion })
                                                    .OrderByDescending(g => g.Key.MinProductVersion) //DESCENDING ORDER
                                                    .Select(routeGroup => routeGroup.Key))
                        {
                            // Takes the single highest version inside the band from the minimum up
                            // to, but not including, the previous minimum, so each cluster points
                            // at one version only.
                            int? maxVersion = (clusterAddresses.Where(x => x.Version >= key.MinProductVersion && (!previousVersion.HasValue || x.Version < previousVersion.Value)))
                                                      .Select(x => (int?)x.Version)
                                                      .Max();
                            // When nothing matches, maxVersion is null and no address is selected,
                            // so the key gets no cluster. The destination key depends
                            // on string.GetHashCode, which is randomized per process in .NET, so
                            // destination IDs differ between runs.
                            var destinations = clusterAddresses.Where(x => x.Version == maxVersion && !string.IsNullOrWhiteSpace(x.Address))
                                                       .DistinctBy(x => x.Address)
                                                       .ToDictionary(x => $"{serviceType}_{x.Address.GetHashCode()}", x => new DestinationConfig { Address = x.Address });

                            // The ID pattern is
                            // serviceType_subType[_protocol][_conditionValue]_minimum, for example
                            // svc_default_grpc_eu_2. It carries the configured minimum, not the
                            // version actually chosen.
                            string clusterId;
                            // Include condition value in cluster ID whenever the route has a condition,
                            // so an empty value does not take the ID of the unconditioned cluster.
                            if (!string.IsNullOrWhiteSpace(conditionFieldName))
                            {
                                clusterId = string.IsNullOrWhiteSpace(protocol)
                                    ? $"{serviceType}_{serviceSubType}_{group.ConditionValue}_{key.MinProductVersion}"
                                    : $"{serviceType}_{serviceSubType}_{protocol}_{group.ConditionValue}_{key.MinProductVersion}";
                            }
                            else
                            {
                                clusterId = string.IsNullOrWhiteSpace(protocol)
                                    ? $"{serviceType}_{serviceSubType}_{key.MinProductVersion}"
                                    : $"{serviceType}_{serviceSubType}_{protocol}_{key.MinProductVersion}";
                            }

                            // An empty band is skipped without moving previousVersion, so the next
                            // lower minimum can still reach versions up to the last band that did
                            // produce a cluster.
                            if (!destinations.Any())
                            {
                                _logger.Warn($"No valid destination addresses for ClusterId: {clusterId}, Version>=: {key.MinProductVersion}");
                                continue;
                            }

                            // Every cluster gets the same policy and timeout; only the ID and
                            // destinations differ.
                            var clusterConfig = new ClusterConfig
                            {
                                ClusterId = clusterId,
                                Destinations = destinations,
                                LoadBalancingPolicy = loadBalancingPolicy,
                                HttpRequest = new ForwarderRequestConfig
                                {
                                    ActivityTimeout = TimeSpan.FromMilliseconds(ActivityTimeout)
                                }
                            };

                            // Records the version actually selected, which can be higher than the
                            // configured minimum. maxVersion has a value here because destinations
                            // was not empty.
                            var clusterVersionMapping = new ClusterVersionMapping
                            {
                                ClusterId = clusterId,
                                ServiceType = serviceType,
                                ServiceSubType = serviceSubType,
                                Protocol = protocol,
                                minServiceVersion = maxVersion.Value,
                                ConditionFieldName = conditionFieldName,
                                ConditionValue = group.ConditionValue
                            };

                            clusters.Add(clusterConfig);
                            clusterMappings.Add(clusterVersionMapping);
                            // The configured minimum, not maxVersion, bounds the next band.
                            previousVersion = key.MinProductVersion;

                            var destinationAddresses = string.Join(", ", destinations.Select(d => d.Value.Address));
                            _logger.Info($"Added cluster configuration for ClusterId: {clusterId}, Version: {maxVersion} with Destinations: {destinationAddresses}");
                        }
                    }
                }

                _clusterMappings = clusterMappings;
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while generating cluster configurations.", ex);
                // Rethrowing after logging means the caller gets no partial list, and the static
                // mappings stay unchanged.
                throw;
            }
           
            _logger.Info("Completed generating cluster configurations.");

            return clusters;
        }

        private static List<ClusterAddress> GetClusterAddresses(List<AddressModel> serviceInstances, string protocol)
        {
            List<ClusterAddress> clusterAddresses = new List<ClusterAddress>();
            // Trimmed so that " grpc " in settings still matches an address keyed grpc.
            string protocolKey = string.IsNullOrWhiteSpace(protocol) ? null : protocol.Trim();
            foreach (AddressModel serviceInstance in serviceInstances)
            {
                // With a protocol set, the key is matched case-insensitively with no fallback, so
                // an instance lacking that key is left out. Without one, the first of rest,
                // webapi, web and http that is present is used, compared case-sensitively.
                var addresses = serviceInstance.Addresses;
                // if protocol (forward.protocol in app settings) is specified and does exist, pick that address.
                Address? address = (!string.IsNullOrWhiteSpace(protocolKey)
                            ? addresses.FirstOrDefault(x => string.Equals(x.Key, protocolKey, StringComparison.OrdinalIgnoreCase))
                            // when protocol is empty, pick preferred order  REST => webapi => web => http
                            : new[] { "rest", "webapi", "web", "http" }.Select(key => addresses.FirstOrDefault(x => x.Key == key)).FirstOrDefault(x => x != null));

                // Instances with no matching address are dropped without a log entry.
                if (address != null)
                {
                    //Determine version from URL if present
                    int version = VersionExtractor.GetMajorVersionFromUrl(address.Value);
                    // A URL that yields 0 is treated as carrying no version, so the instance's
                    // VersionNumber decides instead.
                    if (version == 0) // fallback to VersionNumber
                    {
                        version = VersionExtractor.GetMajorVersion(serviceInstance.VersionNumber);
                    }


                    // add to the list
                    clusterAddresses.Add(new ClusterAddress
                    {
                        Version = version,
                        Address = address.Value
                    });
                }
            }

            return clusterAddresses;
        }


        /// <summary>
        /// Returns the configured policy only when it exactly matches a name in ValidPolicies;
        /// otherwise it returns PowerOfTwoChoices.
        /// </summary>
        private static string GetLoadBalancingPolicy(IConfiguration configuration)
        {
            var defaultPolicy = "PowerOfTwoChoices";
            var configuredPolicy = configuration.GetSection("AppSettings")?["LoadBalancingPolicy"];

            // Validate the policy from the configuration file
            if (string.IsNullOrEmpty(configuredPolicy) || !ValidateLoadBalancingPolicy(configuredPolicy))
            {
                return defaultPolicy;
            }

            return configuredPolicy;
        }

        private static bool ValidateLoadBalancingPolicy(string chosenLoadBalancingPolicy)
        {
            // Null or empty names are rejected before the set lookup, so the method gives the same
            // answer whether or not the caller has checked first.
            if (string.IsNullOrEmpty(chosenLoadBalancingPolicy))
            {
                return false;
            }

            // Check if the policy exists in the ValidPolicies collection
            return ValidPolicies.Contains(chosenLoadBalancingPolicy);
        }

        /// <summary>
        /// Parses the condition string to extract the service discovery field name.
        /// Format: "FieldName=FieldValue" -> returns "FieldName"
        /// </summary>
        private static string? ParseConditionFieldName(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
                return null;

            // Splits at the first '=' only, so "Region=eu=west" yields "Region". A string with no
            // '=' yields null, and "=eu" yields an empty name; callers treat both as an
            // unconditioned rule.
            var parts = condition.Split('=', 2);
            if (parts.Length == 2)
            {
                return parts[0].Trim();
            }

            return null;
        }

        /// <summary>
        /// Gets the value of a service discovery field from the AddressModel instance.
        /// Supports any public instance property in AddressModel.
        /// </summary>
        private static string? GetConditionFieldValue(AddressModel instance, string fieldName)
        {
            // Property names match case-insensitively, so "region" finds a property named Region.
            // An unknown name, or any exception thrown while reading the value, returns null,
            // which puts the instance in the group whose value is empty.
            if (string.IsNullOrWhiteSpace(fieldName) || instance == null)
                return null;

            try
            {
                // Use reflection to get the property value from AddressModel
                var property = typeof(AddressModel).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(p => string.Equals(p.Name, fieldName, StringComparison.OrdinalIgnoreCase));

                if (property != null)
                {
                    var value = property.GetValue(instance);
                    // Values that are not strings are grouped, and written into cluster IDs, by
                    // their ToString text.
                    return value?.ToString();
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

    }
}

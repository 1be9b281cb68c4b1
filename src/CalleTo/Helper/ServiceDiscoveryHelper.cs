/*
 * Static helpers that read environment variables, find a local IPv4 address and reorder discovered
 * addresses by a route map. The ordering depends on shared static state: IpAddress picks this
 * host's row, and RouteMapLookup is cached against RouteMapOrderUpdatedDateTime. The cache is
 * rebuilt only when the route map's timestamp changes. GetIPv4 falls back to
 * ServiceDiscoveryManager.GetIP, which calls back into GetEnvironmentVariable here.
 */
using Newtonsoft.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;
using CalleTo.AddressManager;
using Drarano.Core.Logger;
using CalleTo.Model;

namespace CalleTo.Helper
{
    /// <summary>
    ///ServiceDiscoveryHelper
    /// </summary>
    internal static class ServiceDiscoveryHelper
    {

        private static readonly Logger _log = new Logger(typeof(ServiceDiscoveryHelper));
        /// <summary>
        /// Holds the timestamp of the route map that RouteMapLookup was built from. It is null
        /// until the first build, so the first ordering call always builds the lookup.
        /// </summary>
        public static DateTime? RouteMapOrderUpdatedDateTime = null;

        public static ConcurrentDictionary<string, Dictionary<string, int>> RouteMapLookup;

        /// <summary>
        /// This is the key GetOrderedList uses to find this host's row in RouteMapLookup. It must
        /// be set before ordering: a null key throws inside the try, and the unsorted input is
        /// returned.
        /// </summary>
        private static string ipAddress;
        /// <summary>
        ///IpAddress
        /// </summary>
        public static string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        ///GetEnvironmentVariable
        /// </summary>
        public static string GetEnvironmentVariable(string Variable)
        {
            // Machine scope is read first. Process scope is read only when that gives null or
            // whitespace, so a machine-level value wins.
            var value = Environment.GetEnvironmentVariable(Variable, EnvironmentVariableTarget.Machine);
            _log.Info("GetEnvironmentVariable " + Variable + " by EnvironmentVariableTarget.Machine " + value);

            if (string.IsNullOrWhiteSpace(value))
            {
                _log.Info("Variable value is null, trying to GetEnvironmentVariable " + Variable + " by EnvironmentVariableTarget.Process");
                value = Environment.GetEnvironmentVariable(Variable);
            }
            return value;
        }


        /// <summary>
        /// A tenant suffix gives per-tenant names, so ("WELVETIX_IP", "t1") becomes "WELVETIX_IP_t1".
        /// A null or empty tenant keeps the plain name.
        /// </summary>
        public static string GetVariable(string variable, string tenant)
        {
            if (!string.IsNullOrEmpty(tenant))
            {
                return variable + "_" + tenant;
            }
            return variable;
        }


        public static ConcurrentDictionary<string, List<AddressModel>> GetOrderedList(ConcurrentDictionary<string, List<AddressModel>> currentAddresseslist)

        {
            Dictionary<string, List<AddressModel>> orderedlist = new Dictionary<string, List<AddressModel>>();

            _log.Debug("Start sorting of address based on Routemap.json");
            List<AddressModel> addressModelsfromRegistry;

            try
            {
                Dictionary<string, int> routeOrderIndexMap;
                if (currentAddresseslist.TryGetValue("SERVICEREGISTRY", out addressModelsfromRegistry))
                {
                    // The route map is taken only from the first entry of the SERVICEREGISTRY
                    // list.
                    List<RouteMap> routemaps = addressModelsfromRegistry?.FirstOrDefault()?.RouteMap;
                    if (routemaps == null || routemaps.Count == 0)
                    {
                        _log.Debug("Routemap is empty in the SERVICEREGISTRY service type");
                        return currentAddresseslist;
                    }

                    // Only the first route map's UpdatedTime is compared. A change elsewhere in
                    // the map with the same first timestamp keeps the old lookup.
                    if (!RouteMapOrderUpdatedDateTime.HasValue || routemaps.First().UpdatedTime != RouteMapOrderUpdatedDateTime)
                    {
                        _log.Debug("Routemap Order :" + routemaps.ToJson());

                        // ToDictionary throws on a repeated Server, or a repeated IP within one
                        // Order. The catch logs it and returns the original input, leaving the
                        // previous lookup and timestamp in place.
                        RouteMapLookup = new ConcurrentDictionary<string, Dictionary<string, int>>(
                            routemaps.AsParallel().ToDictionary(
                            rm => rm.Server,
                            rm => rm.Order
                            .Select((ip, index) => new
                            {
                                ip,
                                index
                            }) // Add index for each IP
                            .ToDictionary(x => x.ip, x => x.index) // Map IP Address → Index
                            ));
                        RouteMapOrderUpdatedDateTime = routemaps?.First()?.UpdatedTime;
                    }

                    if (!RouteMapLookup.TryGetValue(ipAddress, out routeOrderIndexMap))
                    {
                        _log.Debug("Route order is not specified for IP Address " + ipAddress);
                        return currentAddresseslist;
                    }

                    if (currentAddresseslist.Count > 0)
                    {
                        _log.Debug($"currentAddresseslist count {currentAddresseslist.Count}");
                        orderedlist = currentAddresseslist.AsParallel().ToDictionary(
                                 kv => kv.Key,
                                 kv =>
                                 {
                                     // Skip ordering for certain keys if needed, e.g., "GlobalRegistry" "SERVICEREGISTRY"
                                     if (kv.Key == "GlobalRegistry" || kv.Key == "SERVICEREGISTRY" || kv.Value == null || kv.Value.Count == 0)
                                     {
                                         // Registry lists and empty or null lists go into the
                                         // result as the same list instance, not as a sorted copy.
                                         return kv.Value;
                                     }

                                     // Sort AddressModels based on ServerIp in routeOrderIndexMap
                                     return kv.Value
                                         .OrderBy(address =>
                                             address.ServerIp != null && routeOrderIndexMap.TryGetValue(address.ServerIp, out var index)
                                                 ? index
                                                 : int.MaxValue // Assign low priority if not in the map
                                         )
                                         .ToList();
                                 });
                        _log.Debug("Sorted Order list :" + orderedlist.ToJson());
                    }
                    else
                    {
                        _log.Debug("AddressList is empty ");
                    }

                }
                else
                {
                    _log.Debug("Service type SERVICEREGISTRY is not available in the registry");
                    return currentAddresseslist;
                }

            }
            catch (Exception ex)
            {
                _log.Error("GetOrderedList " + ex.Message, ex);
            }
            // An empty orderedlist, whether from an exception or an empty input, falls back to the
            // caller's dictionary.
            return orderedlist.Count > 0 ? new ConcurrentDictionary<string, List<AddressModel>>(orderedlist) : currentAddresseslist;

        }

        public static string GetIPv4()
        {
            try
            {


                // Takes the first interface, in the order they are reported, that has an IPv4
                // gateway, and then that interface's first IPv4 unicast address.
                var ipAdd = NetworkInterface.GetAllNetworkInterfaces().Select(ni => ni.GetIPProperties()).FirstOrDefault(ip => ip.GatewayAddresses.Any(ga => IsIPv4(ga.Address)))?.UnicastAddresses?.Where(ua => IsIPv4(ua.Address)).FirstOrDefault()?.Address;

                if (ipAdd != null)
                {
                    return ipAdd.ToString();
                }
            }
            catch
            {
                _log.Warn("Error while retrieving IP address from the system, retrieving IP address from WELVETIX_IP environment variable");
            }
            // Reached both when no address is found and after an exception. It falls back to the
            // WELVETIX_IP variables.
            CalleTo.DiscoveryManager.ServiceDiscoveryManager discoveryManager = new CalleTo.DiscoveryManager.ServiceDiscoveryManager();
            return discoveryManager.GetIP();

        }

        private static bool IsIPv4(IPAddress ipa)
        {
            // InterNetwork is the IPv4 family. IPv6 addresses report InterNetworkV6 and are
            // rejected.
            return ipa.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// This extension works on any value and is used here to write route maps and sorted lists
        /// into debug logs.
        /// </summary>
        public static string ToJson<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }

}

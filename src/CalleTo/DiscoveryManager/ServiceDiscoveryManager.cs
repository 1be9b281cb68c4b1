/*
 * Reads this host's IP, NAT IP and registry address from environment variables, using the tenant
 * from GlobalConfigStore to build per-tenant names. Every lookup goes through
 * ServiceDiscoveryHelper, which checks machine scope before process scope. The two IP getters fall
 * back to "localhost". The registry getter does not. GetServiceDiscoveryInfo bundles all three.
 */
using CalleTo.AddressManager;
using Drarano.Core;
using Drarano.Core.Logger;
using CalleTo.Helper;
using CalleTo.Interface;

namespace CalleTo.DiscoveryManager
{
    public class ServiceDiscoveryManager: IServiceDiscoveryManager
    {
        private static readonly Logger _log = new Logger(typeof(ServiceDiscoveryManager));
        /// <summary>
        /// Get Ip Address
        /// </summary>
        /// <returns></returns>
        public string GetIP()
        {
            // "localhost" is what comes back when no variable is set, or when the first lookup
            // throws.
            var lIP = "localhost";

            try
            {
                // The plain name is tried before the tenant-suffixed one. With an empty tenant,
                // GetVariable returns the plain name, so the second lookup repeats the first.
                lIP = ServiceDiscoveryHelper.GetEnvironmentVariable("WELVETIX_IP");
                if (string.IsNullOrWhiteSpace(lIP))
                {
                    lIP = ServiceDiscoveryHelper.GetEnvironmentVariable(ServiceDiscoveryHelper.GetVariable("WELVETIX_IP", GlobalConfigStore.Tenant));
                    if (string.IsNullOrWhiteSpace(lIP))
                    {
                        lIP = "localhost";
                    }

                }
            }
            catch
            {
                _log.Warn("GetIP is set to localhost");

            }
            return lIP;
        }
        /// <summary>
        /// To Get Ip Address for NAT
        /// </summary>
        /// <returns></returns>
        public string GetNatIP()
        {
            var lIP = "localhost";

            try
            {
                // Unlike GetIP, only the tenant-suffixed name is read. The plain WELVETIX_NATIP is
                // used only when the tenant is empty.
                lIP = ServiceDiscoveryHelper.GetEnvironmentVariable(ServiceDiscoveryHelper.GetVariable("WELVETIX_NATIP", GlobalConfigStore.Tenant));
                if (string.IsNullOrWhiteSpace(lIP))
                {
                    lIP = "localhost";
                }
            }
            catch
            {
                _log.Warn("GetNatIP is set to localhost");

            }
            return lIP;
        }
        /// <summary>
        /// To Get Service Registry
        /// </summary>
        /// <returns></returns>
        public string GetServiceRegistry()
        {

            // There is no fallback to "localhost" here. An unset variable yields null or
            // whitespace, and a thrown lookup yields "".
            string lServiceRegistry = "";

            try
            {
                lServiceRegistry = ServiceDiscoveryHelper.GetEnvironmentVariable(ServiceDiscoveryHelper.GetVariable("WELVETIX_REGISTRY", GlobalConfigStore.Tenant));
            }
            catch
            {
                _log.Warn("GetServiceRegistry is set to localhost");

            }
            return lServiceRegistry;
        }

        public (string lIP, string lNatIP, string lServiceRegistry) GetServiceDiscoveryInfo()
        {
            // Each call reads the environment afresh, because nothing is cached between calls.
            return (GetIP(), GetNatIP(), GetServiceRegistry());
        }
    }
}

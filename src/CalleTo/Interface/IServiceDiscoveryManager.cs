/*
 * Exposes IP, NAT IP and service registry values, singly or as one tuple.
 */
namespace CalleTo.Interface
{
    public interface IServiceDiscoveryManager
    {
        string GetIP();
        string GetNatIP();
        string GetServiceRegistry();
        (string lIP, string lNatIP, string lServiceRegistry) GetServiceDiscoveryInfo();
    }
}

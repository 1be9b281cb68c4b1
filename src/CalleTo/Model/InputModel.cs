/*
 * Data shapes for address requests and registry entries. AddressModel adds service identity,
 * addresses, audience and a RouteMap list on top of the timestamps in AddressesModel. RouteMap
 * pairs a server with its preferred order of IPs, which GetOrderedList turns into a sorting
 * lookup.
 */
namespace CalleTo.Model
{
    /// <summary>
    /// Inherits Key, Value, User, Disabled and the thumbprint from Address, and adds ServiceType
    /// and UniqueKey.
    /// </summary>
    public class AddressRequest : Address
    {
        public string ServiceType { get; set; }
        public string UniqueKey { get; set; }
    }
    public class AudienceRequest
    {
        public string ServiceType { get; set; }
        public string UniqueKey { get; set; }
        public string Audience { get; set; }
    }


    public class Address
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string User { get; set; }
        public bool Disabled { get; set; }
        public string ClientCertThumbprint { get; set; }
    }

    public class ParsedAddress
    {
        public List<Address> Addresses { get; set; }
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
    }



    public class AddressesModel
    {
        public DateTime? LastHealthCheckTime { get; set; }
        public DateTime PublishedDate { get; set; }
    }

    public class ConnectorsModel
    {
        public List<AddressModel> Connectors { get; set; }
    }

    public class AddressModel : AddressesModel
    {
        public string ServiceType { get; set; }
        public string ServiceSubType { get; set; }
        public string ServiceName { get; set; }
        public string UniqueKey { get; set; }
        /// <summary>
        /// ServerIp is matched against a RouteMap Order to sort entries. A null or unlisted value
        /// sorts last.
        /// </summary>
        public string ServerIp { get; set; }
        public string ServerName { get; set; }
        public string ProcessName { get; set; }
        public List<string> Audience { get; set; }

        public List<Address> Addresses { get; set; }
        public string HealthCheckAddress { get; set; }
        public string CallBackUrl { get; set; }
        public bool IsSinned { get; set; }
        public string HostName { get; set; }
        public string ApplicationPath { get; set; }
        public string EntryPoint { get; set; }
        public string VersionNumber { get; set; }
        public string ProcessId { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// GetOrderedList reads this only on the first entry under the SERVICEREGISTRY key.
        /// </summary>
        public List<RouteMap> RouteMap { get; set; }
        /// <summary>
        /// Defaults to the UTC time at which the object is created.
        /// </summary>
        public DateTime DoHealthCheckAfter { get; set; } = DateTime.UtcNow;



    }

    public class AddressState
    {
        public bool IsDisabled { get; set; }
        public string UniqueKey { get; set; }
        public string ServiceType { get; set; }
    }
    public class RouteMap
    {
        /// <summary>
        /// JsonRequired makes Newtonsoft deserialization fail when Server or Order is absent or
        /// null.
        /// </summary>
        [Newtonsoft.Json.JsonRequired]
        public string Server { get; set; }
        [Newtonsoft.Json.JsonRequired]
        public List<string> Order { get; set; }
        /// <summary>
        /// Defaults to local DateTime.Now, unlike the UTC defaults elsewhere. GetOrderedList
        /// compares this value to decide whether to rebuild its lookup.
        /// </summary>
        public DateTime UpdatedTime { get; set; } = DateTime.Now;
    }
}

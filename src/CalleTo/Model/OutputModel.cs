/*
 * Response shapes. BaseResponse carries status code and messages, and each response type extends
 * it with its payload. RegistryApiResponse holds the service-type-to-address-list dictionary that
 * GetOrderedList reorders. ServiceAddressDataModel repeats AddressModel's fields as one flat
 * class, without CallBackUrl.
 */
using System.Collections.Concurrent;

namespace CalleTo.Model
{
    public class BaseResponse
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public string StatusCustomMessage { get; set; }
    }

    public class RegistryApiResponse : BaseResponse
    {
        /// <summary>
        /// Keyed by service type, including the "SERVICEREGISTRY" key that carries the route map.
        /// </summary>
        public ConcurrentDictionary<string, List<AddressModel>> Apiresponse { get; set; }
    }

    public class ServicesAddressDataModel : BaseResponse
    {
        public List<ServiceAddressDataModel> ServiceAddressDataModels { get; set; }
    }

    public class ServiceAddressDataModel
    {
        public string ServiceType { get; set; }
        public string ServiceSubType { get; set; }
        public string ServiceName { get; set; }
        public string UniqueKey { get; set; }
        public string ServerIp { get; set; }
        public string ServerName { get; set; }
        public string ProcessName { get; set; }
        public List<string> Audience { get; set; }

        public List<Address> Addresses { get; set; }
        public DateTime? LastHealthCheckTime { get; set; }

        /// <summary>
        /// Defaults to UTC creation time here, whereas AddressModel's inherited PublishedDate has
        /// no default.
        /// </summary>
        public DateTime PublishedDate { get; set; } = DateTime.UtcNow;
        public string HealthCheckAddress { get; set; }

        public bool IsSinned { get; set; }
        public string HostName { get; set; }
        public string ApplicationPath { get; set; }
        public string EntryPoint { get; set; }
        public string VersionNumber { get; set; }
        public string ProcessId { get; set; }
        public bool IsDisabled { get; set; }
        public List<RouteMap> RouteMap { get; set; }

        public DateTime DoHealthCheckAfter { get; set; } = DateTime.UtcNow;
    }


    public class DbConnectionDataModel
    {
        public string UniqueKey { get; set; }
        public string ConnectionString { get; set; }
    }

    public class ServiceTypes : BaseResponse
    {
        public List<string> ServiceType { get; set; }
    }
}

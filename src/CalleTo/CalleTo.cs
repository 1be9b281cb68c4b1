using System.Collections.Concurrent;
using Drarano.Core.Logger;
using CalleTo.AddressManager;
using CalleTo.Interface;
using CalleTo.Model;

namespace CalleTo
{
    /// <summary>
    /// Shared literals for the discovery client; changing any value changes keys, file lookups or
    /// retry behaviour for every caller that uses this class.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// Fixed key used to identify the global registry entry; every node must use the same text
        /// for lookups to match.
        /// </summary>
        public const string GobalRegistryUniqueKey = "5e65428c-425d-4130-82fa-4faa3ca04b45";
        /// <summary>
        /// File name including extension, so callers should not append ".json" again.
        /// </summary>
        public const string ServiceRegistryFileWithExtension = "ServiceDiscovery.json";
        /// <summary>
        /// Retry count shared by callers; raising it lengthens the worst-case wait before a failure
        /// is reported.
        /// </summary>
        public const int RetryConstant = 12;
        /// <summary>
        /// Prefix that marks an address key as local; a key that starts with this text is treated
        /// as the local kind, so remote keys must not begin with it.
        /// </summary>
        public const string LocalAddressUniquePrefix = "14e726a0local";
    }

    /// <summary>
    /// Fluent builder: each setter returns the builder so calls can be chained, and Build finishes
    /// configuration asynchronously.
    /// </summary>
    public interface IServiceDiscoveryAddressManagerBuilder
    {
        /// <param name="AddressFrequency">How frequently do you want to check for new services</param>
        IServiceDiscoveryAddressManagerBuilder SetFrequency(int AddressFrequency);

        /// <summary>
        /// This way of setting SetConfigurationFrom parameter is obsolete. Use the new SetConfigurationFrom method with AddressManagerBuilder.ConfigurationFrom paramter instead.
        /// </summary>
        [Obsolete("This way of setting SetConfigurationFrom parameter is obsolete . Use the new SetConfigurationFrom method with AddressManagerBuilder.ConfigurationFrom paramter instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        IServiceDiscoveryAddressManagerBuilder SetConfigurationFrom(AddressManager.AddressManager.ConfigurationFrom ConfigurationFrom);

        /// <summary>
        /// Get the configuration details from 
        /// 1. File:  here you need to have the file name of json file where your service discovery service configuration are mentioned
        /// 2. API:  It is normally preferred by API service whcih host the service discovery API
        /// </summary>
        IServiceDiscoveryAddressManagerBuilder SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom ConfigurationFrom);

        /// <param name="Filename">If your configuration is from FILE then you need to set the path file</param>
        IServiceDiscoveryAddressManagerBuilder SetFileName(string Filename);

        /// <summary>
        /// Callback that receives the loaded service addresses.
        /// </summary>
        IServiceDiscoveryAddressManagerBuilder SetActionCallBack(Action<ConcurrentDictionary<string, List<AddressModel>>> ActionCallBack);

        /// <summary>
        ///     Add headers for service discovery address management
        /// </summary>
        IServiceDiscoveryAddressManagerBuilder AddHeaders(Dictionary<string, string> Headers);

        /// <summary>
        ///  Build and get Service discovery address manager
        /// </summary>
        Task<AddressManagerBuilder> Build();
    }
}

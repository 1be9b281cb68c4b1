using System.Collections.Concurrent;
using CalleTo.AddressManager;
using CalleTo.Model;

namespace CalleTo
{
    /// <summary>
    /// CalleToModelBuilder
    /// Builder sets value required for ServiceDiscoveryAddressManager from the fluent APIs
    /// </summary>
    public class ServiceDiscoveryModelBuilder
    {

        /**
       * Set this to call an action which will be called when the address is updated.
       * This Action is called only when address is fetched from  service registry.
       */
        public Action<ConcurrentDictionary<string, List<AddressModel>>>? ActionCallBack { get; set; }

        /**
        * Set how frequently the address has to be refreshed.
        * Optional default is 15000
        */
        public int AddressFrequency { get; set; } = 15000;

        /**
         * Set From where the address has to be fetched either from Registry API or Config File
         */
        public AddressManager.AddressManager.ConfigurationFrom ConfigurationFrom { get; set; } = AddressManager.AddressManager.ConfigurationFrom.registry;

        /**
         * API Mode used to fetch the data mTLS or OAuth
         */
        public AddressManagerBuilder.ConfigurationFrom Mode { get; set; } = AddressManagerBuilder.ConfigurationFrom.registry;

        /**
         * To get list of allowed Service
         */
        public string Filename { get; set; } = string.Empty;


    }
}

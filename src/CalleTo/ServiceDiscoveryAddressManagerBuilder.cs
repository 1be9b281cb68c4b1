using System.Collections.Concurrent;
using CalleTo.AddressManager;
using CalleTo.Model;

namespace CalleTo
{
    /// <summary>
    /// CalleToManager
    /// </summary>
    public class ServiceDiscoveryAddressManagerBuilder : IServiceDiscoveryAddressManagerBuilder
    {
        /// <summary>
        /// Each builder owns one settings object; Build passes it by reference, so setter calls
        /// made after Build still change the object the built manager received.
        /// </summary>
        private readonly ServiceDiscoveryModelBuilder serviceDiscoveryModel = new ServiceDiscoveryModelBuilder();

        /// <summary>
        /// To set a callback action
        /// The getAddress method calls this action if the address configuration is changed.
        /// </summary>
        /// <param name="ActionCallBack">Action will return the Current Address</param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder SetActionCallBack(Action<ConcurrentDictionary<string, List<AddressModel>>> ActionCallBack)
        {
            serviceDiscoveryModel.ActionCallBack = ActionCallBack;
            return this;

        }

        /// <summary>
        /// To Configuration From Address file for dev environment 
        /// in production this has to remain default which connects to service registry.
        /// </summary>
        /// <param name="ConfigurationFrom">ConfigurationFrom</param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder SetConfigurationFrom(AddressManager.AddressManager.ConfigurationFrom ConfigurationFrom)
        {
            serviceDiscoveryModel.ConfigurationFrom = ConfigurationFrom;
            // Keeps Mode in step with the source: registry maps to registry and any other source
            // maps to local. Calling the other overload afterwards replaces this Mode.
            serviceDiscoveryModel.Mode = ConfigurationFrom == AddressManager.AddressManager.ConfigurationFrom.registry ? AddressManagerBuilder.ConfigurationFrom.registry : AddressManagerBuilder.ConfigurationFrom.local;
            return this;
        }

        /// <summary>
        /// To Configuration From Address file for dev environment 
        /// in production this has to remain default which connects to service registry.
        /// </summary>
        /// <param name="ConfigurationFrom">ConfigurationFrom</param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom ConfigurationFrom)
        {
            // Only Mode changes here; ConfigurationFrom keeps its earlier or default value.
            serviceDiscoveryModel.Mode = ConfigurationFrom;
            return this;

        }

        /// <summary>
        /// FileName Option.
        /// </summary>
        /// <param name="Filename">Filename</param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder SetFileName(string Filename)
        {
            serviceDiscoveryModel.Filename = Filename;
            return this;
        }

        /// <summary>
        /// AddressFrequency Option. how frequently the address has to be refreshed.
        /// </summary>
        /// <param name="AddressFrequency">AddressFrequency</param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder SetFrequency(int AddressFrequency)
        {
            // No range check is made, so zero or negative values reach the manager as given.
            serviceDiscoveryModel.AddressFrequency = AddressFrequency;
            return this;
        }

        /// <summary>
        /// To Build Final AddressManagerBuilder Model
        /// </summary>
        /// <returns>AddressManagerBuilder</returns>
        public async Task<AddressManagerBuilder> Build()
        {

            AddressManagerBuilder serviceDiscoveryAddressManager = new();
            // CreateInstance must finish before the builder is returned, so callers never receive
            // a half-initialised manager.
            await serviceDiscoveryAddressManager.CreateInstance(serviceDiscoveryModel).ConfigureAwait(false);
            return serviceDiscoveryAddressManager;
        }

        /// <summary>
        /// To Add headers Not Mandatory. by default you will be able fetch Address with Outh / mTLS.
        /// </summary>
        /// <param name="Headers">Dictionary<string, string></param>
        /// <returns>ServiceDiscoveryAddressManagerBuilder</returns>
        public IServiceDiscoveryAddressManagerBuilder AddHeaders(Dictionary<string, string> Headers)
        {
            // A null dictionary is accepted and leaves the shared headers unchanged.
            if (Headers != null)
            {
                foreach (var header in Headers)
                {
                    // GlobalHeaders is static and shared by every builder, and the first value for
                    // a key wins. A later call with the same key is ignored, not overwritten.
                    if (!AddressManagerBuilder.GlobalHeaders.ContainsKey(header.Key))
                        AddressManagerBuilder.GlobalHeaders.Add(header.Key, header.Value);
                }

            }
            return this;

        }
    }


}

/*
 * Keeps a list of service addresses and can publish or remove this process's own addresses,
 * working either against one or more registry HTTP endpoints or against a local file. Every
 * constructor funnels into CreateInstance. In registry mode it builds one HttpClient per
 * semicolon-separated registry URL. In local mode it settles on a file path. It then starts the
 * shared SyncAddressManagerSingleton with those settings and clients. Reads take the singleton's
 * in-memory address dictionary first and go to the registry endpoints only when that is absent.
 * Publish and remove calls first pick a client through a /health probe. Successful publishes are
 * recorded in the static CurrentPublishedAddress list, which is shared by all instances.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using CalleTo.Model;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Reflection;
using Drarano.Core.Logger;
using CalleTo.DiscoveryManager;
using CalleTo.Interface;
using CalleTo.Helper;
using System.Net;

namespace CalleTo.AddressManager
{
    /// <summary>
    /// Thin facade over SyncAddressManagerSingleton. Each instance holds its own mode and registry
    /// clients, but the address cache, the published-address list and the remembered local file
    /// path are static and shared.
    /// </summary>
    public class AddressManager : IAddressManager
    {
        /// <summary>
        /// Static, so every instance's token comes from the same source. The health-check retry
        /// loop runs only while this token is not cancelled.
        /// </summary>
        private static readonly CancellationTokenSource source = new CancellationTokenSource();
        private readonly CancellationToken token = source.Token;
        /// <summary>
        /// Remembers the most recent non-empty local filename given in local mode. A later
        /// local-mode instance created with an empty filename reuses it.
        /// </summary>
        private static string LocalFilePath = string.Empty;
        /// <summary>
        /// Holds the ConfigurationFrom value as an int. PublishAddress and RemoveAddress compare it
        /// against local to decide whether to contact a registry.
        /// </summary>
        private int _configurationFrom;
        private static readonly Logger _log = new Logger(typeof(AddressManager));

        /// <summary>
        /// Filled only in registry mode, one client per usable registry URL, in the order the URLs
        /// appear. In local mode it stays empty, so every loop over it does nothing and the API
        /// helpers fall through to their failure results.
        /// </summary>
        private readonly List<HttpClient> httpClients = new();
        /// <summary>
        /// Built once and shared by every registry-mode instance, so creating an instance builds no
        /// further service provider.
        /// </summary>
        private static IHttpClientFactory httpClientFactory;

        /// <summary>
        /// Selects the address source. The value is stored as an int and also mapped onto
        /// AddressManagerBuilder.ConfigurationFrom when the singleton is started.
        /// </summary>
        public enum ConfigurationFrom
        {
            local,
            registry,
        }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create instead." +
            "Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public AddressManager()
        {
            // Defaults to a 15000 ms refresh, registry mode, no change callback and no filename.
            CreateInstance(15000, null, ConfigurationFrom.registry, string.Empty);
        }

        /// <summary>
        /// Default frequency is 15 second 
        /// </summary>
        /// <param name="AddressFrequency"></param>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
            " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public AddressManager(int AddressFrequency = 15000)
        {
            CreateInstance(AddressFrequency, null, ConfigurationFrom.registry, string.Empty);
        }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
           " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public AddressManager(int AddressFrequency = 15000, Action<ConcurrentDictionary<string, List<AddressModel>>> action = null)
        {
            CreateInstance(AddressFrequency, action, ConfigurationFrom.registry, string.Empty);
        }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
           " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public AddressManager(int AddressFrequency = 15000, Action<ConcurrentDictionary<string, List<AddressModel>>> action = null,
            ConfigurationFrom configurationFrom = ConfigurationFrom.registry)
        {
            CreateInstance(AddressFrequency, action, configurationFrom, string.Empty);
        }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
            " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public AddressManager(int AddressFrequency = 15000, Action<ConcurrentDictionary<string, List<AddressModel>>> action = null,
                   ConfigurationFrom configurationFrom = ConfigurationFrom.registry, string filename = "")
        {
            CreateInstance(AddressFrequency, action, configurationFrom, filename);
        }


        /// <summary>
        /// Validates the frequency and prepares registry clients or a local file path depending on
        /// the mode, then hands everything to the singleton. Bad frequencies and missing or
        /// unrooted local files throw. Registry-side failures are only logged.
        /// </summary>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
            " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        private void CreateInstance(int AddressFrequency = 15000, Action<ConcurrentDictionary<string, List<AddressModel>>> action = null,
           ConfigurationFrom configurationFrom = ConfigurationFrom.registry, string filename = "")
        {
            _log.Info("Service Discovery DLL Version:" + Assembly.GetAssembly(typeof(AddressManager))?.GetName().Version?.ToString());

            // 15000 itself is accepted; 14999 throws before any state is set or the singleton is
            // touched.
            if (AddressFrequency < 15000)
            {
                throw new NotSupportedException("AddressFrequency should be more than 15000 Milliseconds");
            }

            _configurationFrom = (int)configurationFrom;
            _log.Info("Constructor Called" + AddressFrequency);

            // Everything inside this branch is wrapped in a catch that only logs. A failure here
            // still lets the singleton start, with however many clients were added before the
            // failure.
            if (configurationFrom == ConfigurationFrom.registry)
            {
                try
                {
                    // The handler accepts a server certificate only when the SSL policy check
                    // reports no errors. Client certificates are set to manual selection, and none
                    // are attached here.
                    httpClientFactory ??= new ServiceCollection().AddHttpClient("HttpClientWithSSLUntrusted")
                       .ConfigurePrimaryHttpMessageHandler(() =>
                       {
                           return new HttpClientHandler()
                           {
                               //validate ssl for https
                               ClientCertificateOptions = ClientCertificateOption.Manual,
                               ServerCertificateCustomValidationCallback =
                                   (httpRequestMessage, cert, cetChain, policyErrors) =>
                                   {
                                       return policyErrors == System.Net.Security.SslPolicyErrors.None;
                                   },
                           };
                       })
                       .Services
                       .BuildServiceProvider()
                       .GetService<IHttpClientFactory>();

                    _log.Info($"AddressFrequency :{AddressFrequency}");

                    //get discovery manager instance and url
                    ServiceDiscoveryManager serviceDiscoveryManager = new ServiceDiscoveryManager();
                    _log.Info("ServiceDiscoveryManager Object Created");

                    // The registry value may hold several URLs separated by ';'. Each one becomes
                    // a separate client, tried in order by the lookup and health methods.
                    string serviceRegistrtUrl = serviceDiscoveryManager.GetServiceRegistry();
                    _log.Info("TTF Registry URL " + serviceRegistrtUrl);

                    // Returning here exits CreateInstance entirely. With no registry URL the
                    // singleton is never started by this instance, and httpClients stays empty.
                    if (string.IsNullOrEmpty(serviceRegistrtUrl))
                    {
                        _log.Error("Please check Environment Variable TTFRegistryURL");
                        return;
                    }

                    // Example: "a;;b;" splits to "a", "", "b", "". The blank entries are skipped
                    // below, leaving two clients.
                    var urls = serviceRegistrtUrl.Split(';');

                    foreach (var url in urls)
                    {
                        _log.Info("Url after split using semicolon " + url);
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            try
                            {
                                _log.Info("httpClientFactory Created");
                                // Every client comes from the same named registration, so each one
                                // gets the certificate-checking handler configured above.
                                var client = httpClientFactory.CreateClient("HttpClientWithSSLUntrusted");
                                // An invalid URL throws here. The catch below skips only this URL,
                                // and the remaining URLs still get clients.
                                client.BaseAddress = new System.Uri(url);
                                _log.Info("BaseAddress");

                                ConfigureHttpClient(client);
                                _log.Info("Http client created with the Url " + url);
                                httpClients.Add(client);

                            }
                            catch (Exception ex)
                            {
                                _log.Error("Exception while creating http client", ex);
                                continue;
                            }
                        }

                    }


                }
                catch (Exception ex)
                {
                    _log.Error("CreateInstance " + ex.Message, ex);
                }
            }
            else
            {
                _log.Info("Checking Environment variable TTF_REGISTRYLOCAL has value");
                // A non-empty TTF_REGISTRYLOCAL takes priority over the filename argument and over
                // LocalFilePath. It also bypasses the rooted-path check applied in the other
                // branch.
                var environmentValue = ServiceDiscoveryHelper.GetEnvironmentVariable("TTF_REGISTRYLOCAL");
                _log.Info("Environment variable TTF_REGISTRYLOCAL value is " + environmentValue);

                if (!string.IsNullOrEmpty(environmentValue))
                {
                    // With the environment variable set, a missing file raises
                    // NotSupportedException rather than the FileNotFoundException used below.
                    if (File.Exists(environmentValue) == false)
                        throw new NotSupportedException("File not found  " + environmentValue + " Taking file from environment variable , please check environment TTF_REGISTRYLOCAL has proper path");

                    _log.Info("Overriding file which passed from constructor and considering environment variable 'TTF_REGISTRYLOCAL' value as a file name");
                    filename = environmentValue;
                    _log.Info("Configurations values will take from " + filename);

                }
                else
                {
                    // Empty filename: the remembered static path is used instead. Non-empty
                    // filename: it becomes the new remembered path, and is stored before the
                    // rooted and existence checks run.
                    if (string.IsNullOrEmpty(filename))
                    {
                        _log.Info("filename is empty so trying to take from LocalFilePath static value");

                        filename = LocalFilePath;
                        _log.Info("filename value after assigning from local file path " + filename);
                    }
                    else
                    {
                        _log.Info("Updating file name to local file path" + LocalFilePath);
                        LocalFilePath = filename;
                    }

                    _log.Info("Proceeding with file name from constructor");

                    // Relative paths are rejected, even when such a file exists relative to the
                    // current directory.
                    if (!Path.IsPathRooted(filename))
                    {
                        _log.Info("file is not PathRooted , please send absolute path with file name in filename parameter");
                        throw new FileNotFoundException("File not found  " + filename);
                    }
                    _log.Info("File is PathRooted ");
                    if (File.Exists(filename) == false)
                    {
                        _log.Info("file is not found  " + filename);
                        throw new FileNotFoundException("File not found  " + filename);
                    }
                }



            }




            _log.Info("Calling SyncAddressManagerSingleton.Instance.Start");

            // Carries the resolved filename (possibly replaced above), the frequency, the callback
            // and the mode, mapped to the builder's matching enum, into the singleton.
            var serviceDiscoveryModel = new ServiceDiscoveryModelBuilder
            {
                ActionCallBack = action,
                Filename = filename,
                AddressFrequency = AddressFrequency,
                ConfigurationFrom = configurationFrom,
                Mode = configurationFrom == ConfigurationFrom.registry ?
                                                            AddressManagerBuilder.ConfigurationFrom.registry : AddressManagerBuilder.ConfigurationFrom.local,
            };

            // The returned task is discarded, so CreateInstance does not wait for Start. Any fault
            // in that task is not observed here.
            _ = SyncAddressManagerSingleton.Instance.Start(
                    serviceDiscoveryModel,
                    httpClients);

            _log.Info("Calling SyncAddressManagerSingleton.Instance.Start Success");
        }


        /// <summary>
        /// Replaces any Accept headers with a single application/json entry. The registry responses
        /// are read as JSON-formatted content.
        /// </summary>
        internal static void ConfigureHttpClient(HttpClient client)
        {
            client.DefaultRequestHeaders.Accept.Clear();
            _log.Info("Accept.Clear");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _log.Info("MediaTypeWithQualityHeaderValue");
        }


        /// <summary>
        /// Returns the singleton's current address dictionary, keyed by service type. When the
        /// singleton has none yet, it asks the registry endpoints directly. Null means both sources
        /// gave nothing, or an exception was logged.
        /// </summary>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
            " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async Task<ConcurrentDictionary<string, List<AddressModel>>> GetAddressList()
        {

            try
            {
                _log.Info("GetAddressList start");

                var addressListInMemory = SyncAddressManagerSingleton.GetCurrentAddresseslist();

                if (addressListInMemory == null)
                {
                    _log.Info("GetAddressList is null");
                    // The API result is returned but not stored, so the next call with an empty
                    // cache queries the registry again. In local mode there are no clients, so
                    // this yields null.
                    addressListInMemory = await CallServiceRegistryApi().ConfigureAwait(false);
                    _log.Info($"GetAddressList count {addressListInMemory?.Count}");
                }
                else
                    _log.Info($"GetAddressListCount {addressListInMemory.Count}");

                return addressListInMemory;
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressListTask " + ex.Message, ex);
                return null;
            }

        }

        /// <summary>
        /// Address Response is stored in a dictionary and key is the service type. Need to mention the service type while calling this API
        /// </summary>
        /// <returns></returns>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
           " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async Task<List<AddressModel>> GetAddressList(string serviceType)
        {
            try
            {
                _log.Info("GetAddressList " + serviceType);

                if (SyncAddressManagerSingleton.GetCurrentAddresseslist() is not null
                    && SyncAddressManagerSingleton.GetCurrentAddresseslist().ContainsKey(serviceType))
                {
                    _log.Info("CurrentAddresseslist is not null");

                    return SyncAddressManagerSingleton.GetCurrentAddresseslist()[serviceType];
                }
                else
                {

                    _log.Info("Address List is null so Getting Address  from API again");

                    var addresses = await CallServiceRegistryApi();
                    if (addresses != null)
                    {
                        _log.Info("API Returns Data:" + addresses.Count.ToString());

                        // If the fetched dictionary lacks serviceType, the indexer throws
                        // KeyNotFoundException. The catch below turns that into a null result.
                        return addresses[serviceType];
                    }
                    else
                    {
                        _log.Info("API returns data is null for service type " + serviceType);
                        return null;
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, without the exception object passed by the
                // other catch blocks.
                _log.Error("GetAddressList " + ex.Message);
                return null;
            }

        }


        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
           " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async ValueTask<ConcurrentDictionary<string, List<AddressModel>>> GetAddressListValueTask()
        {
            try
            {
                _log.Info("GetAddressListValueTask start");
                var addressListInMemory = SyncAddressManagerSingleton.GetCurrentAddresseslist();

                if (addressListInMemory == null)
                {
                    _log.Info("GetAddressListValueTask- GetAddressListCount is null");
                    addressListInMemory = await CallServiceRegistryApi().ConfigureAwait(false);
                    _log.Info($"GetAddressListValueTask- GetAddressListCount {addressListInMemory?.Count}");
                }

                _log.Info($"GetAddressListCount {addressListInMemory?.Count}");

                return addressListInMemory;
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressListValueTask " + ex.Message, ex);
                return null;
            }

        }


        /// <summary>
        /// Address Response is stored in a dictionary and key is the service type. Need to mention the service type while calling this API
        /// </summary>
        /// <returns></returns>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
            " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async ValueTask<List<AddressModel>> GetAddressListValueTask(string serviceType)
        {
            try
            {
                _log.Info("GetAddressListValueTask start " + serviceType);

                if (SyncAddressManagerSingleton.GetCurrentAddresseslist() is not null
                    && SyncAddressManagerSingleton.GetCurrentAddresseslist().ContainsKey(serviceType))
                {
                    _log.Info("CurrentAddresseslist is not null");

                    return SyncAddressManagerSingleton.GetCurrentAddresseslist()[serviceType];
                }
                else
                {

                    _log.Info("Address List is null so Getting Address  from API again");

                    var addresses = await CallServiceRegistryApi();
                    if (addresses != null)
                    {
                        _log.Info("API Returns Data:" + addresses.Count.ToString());

                        return addresses[serviceType];
                    }
                    else
                    {
                        _log.Info("API returns data is null for service type " + serviceType);
                        return null;
                    }

                }
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressListValueTask " + ex.Message);
                return null;
            }


        }


        /// <summary>
        /// Tries each registry client in list order and returns the first successfully deserialized
        /// address dictionary. A failing client is logged and the next one tried. Null means no
        /// client succeeded or there were none.
        /// </summary>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
          " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        private async Task<ConcurrentDictionary<string, List<AddressModel>>> CallServiceRegistryApi()
        {

            foreach (var httpClient in httpClients)
            {
                try
                {


                    _log.Info("Address List is null so Getting Address from API again");

                    // Leading slash: the path resolves from the host root of BaseAddress, dropping
                    // any path segment the base address carries.
                    var path = "/api/v1/serviceregistry/serviceaddresses";

                    using (HttpResponseMessage response = await httpClient.GetAsync(new Uri(path, UriKind.Relative)).ConfigureAwait(false))
                    {
                        // A non-success status throws here and is caught per client, so a 500 from
                        // the first registry moves on to the second.
                        response.EnsureSuccessStatusCode();

                        return await response.Content.ReadAsAsync<ConcurrentDictionary<string, List<AddressModel>>>().ConfigureAwait(false);
                    }

                }
                catch (Exception ex)
                {
                    _log.Error("CallServiceRegistryApi " + ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Template:GlobalRegistry
        /// </summary>
        /// <param name="addressItem"></param>
        /// <returns></returns>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
        " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public static async Task<ParsedAddress> AddressTemplateParse(List<Address> addressItem)
        {

            _log.Info("AddressTemplateParse called");

            ParsedAddress parsedAddress = new ParsedAddress();

            try
            {

                // An empty list returns status 0 here. A null list throws on Count and reaches the
                // catch, which also yields status 0.
                if (addressItem.Count == 0)
                {
                    _log.Info("Incoming address is null");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "Incoming address is null";
                    return parsedAddress;
                }

                _log.Info("address item count check done");

                var addressModel = new List<AddressModel>();

                // Reads the singleton cache only, with no API fallback. A null cache throws here
                // and ends in the catch block.
                if (!SyncAddressManagerSingleton.GetCurrentAddresseslist().TryGetValue("GlobalRegistry", out addressModel))
                {
                    _log.Info("GlobalRegistry key is not found");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "GlobalRegistry key is not found";
                    return parsedAddress;
                }
                _log.Info("GlobalRegistry is available in CurrentAddresseslist");

                if (addressModel.Count == 0)
                {
                    _log.Info("GlobalRegistry AddressModel is null");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "GlobalRegistry AddressModel is null";
                    return parsedAddress;
                }
                _log.Info("GlobalRegistry has count");

                // Flattens the Addresses of every GlobalRegistry entry into one list, so a key may
                // come from any entry. When duplicates exist, the first match in entry order wins.
                var existingAddressListFromGlobalRegistry = addressModel.SelectMany(s => s.Addresses).ToList();
                _log.Info("SelectMany Completed");

                foreach (var item in addressItem)
                {
                    // Contains rather than StartsWith, so the prefix may appear anywhere. Replace
                    // then strips every occurrence. "Template:GlobalRegistry.DbHost" looks up key
                    // "DbHost".
                    if (!string.IsNullOrEmpty(item.Value) && item.Value.Contains("Template:GlobalRegistry."))
                    {
                        var updatedItem = existingAddressListFromGlobalRegistry.Find(w => w.Key == item.Value.Replace("Template:GlobalRegistry.", ""));

                        // Unmatched template values are left as they were, and the method still
                        // reports Success.
                        if (updatedItem != null)
                        {
                            _log.Info("Incoming Address Item.Value Replaced" + item.Value);
                            item.Value = updatedItem.Value;
                        }

                    }

                }
                parsedAddress.StatusCode = 1;
                parsedAddress.StatusMessage = "Success";
                parsedAddress.Addresses = addressItem;
                _log.Info("Parsed Address Success");

            }
            catch (Exception ex)
            {
                _log.Error("AddressTemplateParse " + ex.Message, ex);
                // The exception message is returned in StatusMessage with StatusCode 0; Addresses
                // is not set on this path.
                parsedAddress.StatusCode = 0;
                parsedAddress.StatusMessage = ex.Message;
            }
            _log.Info("Parsed Address Returned");
            return parsedAddress;
        }

        /// <summary>
        /// Static list of addresses this process has published, shared across all instances. It is
        /// created lazily on the first publish and pruned by RemoveAddress.
        /// </summary>
        public static List<AddressModel> CurrentPublishedAddress { get; set; }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
        " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async Task<BaseResponse> PublishAddress(AddressModel addressModel)
        {
            try
            {
                // Local mode never contacts a registry and always reports StatusCode 1 after
                // adding to the in-memory list.
                if (_configurationFrom == (int)ConfigurationFrom.local)
                {
                    _log.Info("Local Publish, will not add in registry/redis/database");

                    if (CurrentPublishedAddress is null)
                    {
                        CurrentPublishedAddress = new List<AddressModel>();
                    }

                    CurrentPublishedAddress.Add(addressModel);

                    return new BaseResponse
                    {
                        StatusCode = 1,
                        StatusMessage = "Added in CurrentPublishedAddress",
                    };

                }

                // Blocks through the health-check retry loop. The returned client is the first
                // registry whose /health answered with a success status.
                var (retryStatus, client) = await HealthCheckServiceRegistryUrl("PublishAddress").ConfigureAwait(false);

                if (retryStatus == false)
                {
                    _log.Warn("Publish Failed after retry");
                    return new BaseResponse
                    {
                        StatusCode = 0,
                        StatusMessage = "Publish Failed after retry"
                    };

                }

                // A blank UniqueKey is replaced by a new GUID only in the posted model. The
                // addressModel recorded below keeps its original key, which is the key
                // RemoveAddress later matches on.
                var serviceAddressDataModel = new ServiceAddressDataModel
                {
                    Addresses = addressModel.Addresses,
                    HealthCheckAddress = addressModel.HealthCheckAddress,
                    ProcessName = addressModel.ProcessName,
                    ServerIp = addressModel.ServerIp,
                    ServerName = addressModel.ServerName,
                    ServiceName = addressModel.ServiceName,
                    ServiceType = addressModel.ServiceType,
                    ServiceSubType = addressModel.ServiceSubType,
                    Audience = addressModel.Audience,
                    UniqueKey = string.IsNullOrWhiteSpace(addressModel.UniqueKey) ? Guid.NewGuid().ToString() : addressModel.UniqueKey,
                    DoHealthCheckAfter = addressModel.DoHealthCheckAfter,
                };

                // No leading slash: the path is appended to the BaseAddress path. A base address
                // ending in "/sd/" posts to "/sd/api/v1/serviceregistry/publish".
                using (HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/serviceregistry/publish", serviceAddressDataModel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var parsedResponse = await response.Content.ReadAsAsync<BaseResponse>().ConfigureAwait(false);
                    // Only a response the registry itself marks with StatusCode 1 is recorded
                    // locally. Other parsed responses are returned unchanged.
                    if (parsedResponse.StatusCode == 1)
                    {

                        if (CurrentPublishedAddress is null)
                        {
                            CurrentPublishedAddress = new List<AddressModel>();
                        }
                        CurrentPublishedAddress.Add(addressModel);
                    }
                    return parsedResponse;
                }
            }
            catch (Exception ex)
            {
                _log.Error("PublishAddress " + ex.Message, ex);

                // The stack trace goes back to the caller in StatusCustomMessage, while
                // StatusMessage is a fixed "Failed".
                return new BaseResponse
                {
                    StatusCode = 0,
                    StatusCustomMessage = ex.StackTrace,
                    StatusMessage = "Failed"
                };
            }
        }

        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
        " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async Task<ServicesAddressDataModel> GetAddressListFromAPI(string serviceType)
        {
            _log.Info("GetAddressListFromAPI " + serviceType);
            foreach (var httpClient in httpClients)
            {
                try
                {


                    // serviceType is concatenated into the path without escaping, so characters
                    // such as '/' or '?' change the request path.
                    var path = "/api/v1/serviceregistry/serviceaddress/" + serviceType;

                    using (HttpResponseMessage response = await httpClient.GetAsync(path).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();

                        return await response.Content.ReadAsAsync<ServicesAddressDataModel>().ConfigureAwait(false);
                    }

                }
                catch (Exception ex)
                {
                    _log.Error("GetAddressListFromAPI " + ex.Message, ex);
                }
            }

            // Reached when every client failed or none exist; in local mode the list is empty, so
            // it always ends here.
            return new ServicesAddressDataModel
            {
                StatusCode = 0,
                StatusCustomMessage = "Exception",
                StatusMessage = "Failed"
            };
        }


        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
        " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        public async Task<BaseResponse> RemoveAddress(string serviceType, string uniquekey)
        {
            try
            {
                if (_configurationFrom == (int)ConfigurationFrom.local)
                {
                    _log.Warn("Removing address from local is denied");
                    return new BaseResponse
                    {
                        StatusCode = 2,
                        StatusMessage = "Removing address from local is denied"
                    };
                }

                var (retryStatus, client) = await HealthCheckServiceRegistryUrl("RemoveAddress").ConfigureAwait(false);

                if (retryStatus == false)
                {
                    _log.Warn("RemoveAddress Failed after retry");
                    return new BaseResponse
                    {
                        StatusCode = 0,
                        StatusMessage = "RemoveAddress failed after retry"
                    };

                }

                // Both segments are concatenated unescaped into a path rooted at the host, because
                // of the leading slash.
                var path = "/api/v1/serviceregistry/remove/" + serviceType + "/" + uniquekey;
                using (HttpResponseMessage response = await client.DeleteAsync(path).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var parsedResponse = await response.Content.ReadAsAsync<BaseResponse>().ConfigureAwait(false);

                    if (parsedResponse.StatusCode == 1)
                    {
                        _log.Info("Remove Address Success for serviceType:" + serviceType + " and uniquekey " + uniquekey);

                        // The null-conditional handles the case where nothing has been published
                        // yet. Only the first record matching both unique key and service type is
                        // removed.
                        var record = CurrentPublishedAddress?.Find(w => w.UniqueKey == uniquekey && w.ServiceType == serviceType);
                        if (record != null)
                        {
                            var status = CurrentPublishedAddress.Remove(record);
                            _log.Info($"Item Removed from the currentPublishedAddress :removed status is {status}");
                        }

                    }
                    return parsedResponse;
                }
            }
            catch (Exception ex)
            {
                _log.Error("RemoveAddress " + ex.Message, ex);

                return new BaseResponse
                {
                    StatusCode = 0,
                    StatusCustomMessage = ex.Message,
                    StatusMessage = "Failed"
                };
            }
        }
        /// <summary>
        /// Returns (true, client) for the first registry client whose /health call succeeds.
        /// Otherwise it loops over all clients, pausing 5000 ms between passes, and gives up with
        /// (false, null) after Constant.RetryConstant + 1 passes. With no clients every pass is
        /// empty, so the loop only waits.
        /// </summary>
        [Obsolete("This way of object creation is deprecated. Use the new ServiceDiscoveryAddressManagerBuilder class to create " +
        " instead.Refer https://git.example/products/service-discovery/-/blob/master/README.md")]
        private async Task<(bool, HttpClient httpClient)> HealthCheckServiceRegistryUrl(string Operation)
        {

            var retry = 0;
            try
            {
                while (token.IsCancellationRequested == false)
                {
                    try
                    {
                        // Each pass probes clients in list order, so an earlier healthy URL is
                        // always preferred over a later one.
                        foreach (var httpClient in httpClients)
                        {
                            try
                            {
                                // A relative "/health" resolves against each client's BaseAddress
                                // from the host root. Timeouts and connection errors fall into the
                                // catch below and move on to the next client.
                                using var response = await httpClient.GetAsync(new Uri("/health", UriKind.Relative)).ConfigureAwait(false);

                                if (response.IsSuccessStatusCode)
                                {

                                    _log.Info($"Service Discovery api ({httpClient.BaseAddress}) is healthy ");
                                    return (true, httpClient);
                                }
                                else
                                {
                                    // An unhealthy response stops the whole search only once retry
                                    // has passed the limit. Before that, the next client is tried.
                                    if (retry > Constant.RetryConstant)
                                        return (false, null);

                                }

                            }
                            catch
                            {
                                _log.Warn($"Service Discovery api ({httpClient.BaseAddress}) is down (retry....)");
                                continue;
                            }
                        }

                        _log.Info($"Retrying {retry} the Operation {Operation}");

                        // This delay is not tied to the cancellation token, so each failed pass
                        // waits the full 5000 ms.
                        await Task.Delay(5000);

                        // Counts completed passes. retry starts at 0, so with a limit L the method
                        // gives up after the (L + 1)th full pass.
                        if (++retry > Constant.RetryConstant)
                            return (false, null);


                    }
                    catch (HttpRequestException)
                    {



                        // Uses the same limit and 5000 ms pause as a normal failed pass,
                        // incrementing after the wait instead of before the check.
                        if (retry > Constant.RetryConstant)
                            return (false, null);

                        _log.Error($"Catch Retrying  {retry} the  Operation {Operation}");
                        await Task.Delay(5000);
                        retry++;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("HealthCheckServiceRegistryUrl " + ex.Message, ex);
                return (false, null);
            }

            // Reached only when the shared token was already cancelled, since the loop then never
            // runs or stops running.
            return (false, null);
        }
    }
}

/*
 * Connects a process either to one or more service registries over HTTP or to a local address
 * file, and serves the service address lists that a background sync keeps cached. CreateInstance
 * must run first. It checks the refresh interval and the tenant. In registry mode it builds one
 * HTTP client for each semicolon-separated registry URL, and in local mode it settles which file
 * to read; it then starts SyncAddressManagerSingleton with those settings and clients. The read
 * methods return the sync's cached dictionary when present, and otherwise ask the registries in
 * order until one answers. Publish and remove calls first find a healthy registry through a
 * /health probe with retries, then track what this process published in a static list shared by
 * all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using CalleTo.DiscoveryManager;
using CalleTo.Helper;
using CalleTo.Interface;
using CalleTo.Model;
using Drarano.Core;
using Drarano.Core.Logger;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Http;

namespace CalleTo
{
    /// <summary>
    /// Instance state (the mode and the registry clients) is set by CreateInstance. The file path,
    /// tenant, header dictionary and published list are static, so every instance in the process
    /// sees the same values.
    /// </summary>
    public class AddressManagerBuilder : IServiceDiscoveryAddressManager
    {
        /// <summary>
        /// Taken from the static source, so every instance shares one cancellation signal.
        /// HealthCheckServiceRegistryUrl checks it before each probing pass and reports failure
        /// once it is cancelled.
        /// </summary>
        private readonly CancellationToken token = source.Token;
        /// <summary>
        /// Registry clients, in the order their URLs appear in the registry setting. Every registry
        /// call walks this list front to back, so the first URL is always tried first. Only
        /// CreateInstance fills it, and it stays empty in local mode.
        /// </summary>
        private readonly List<HttpClient> httpClients = new List<HttpClient>();
        // One service provider for every registry-mode instance.
        private static IHttpClientFactory httpClientFactory;
        /// <summary>
        /// Holds the ConfigurationFrom value as an int (local is 0, registry is 1), and Publish and
        /// RemoveAddress compare it against the cast enum. Until CreateInstance sets it, it stays
        /// 0, which is the local value.
        /// </summary>
        private int _mode;
        public static Dictionary<string, string> GlobalHeaders = new Dictionary<string, string>();
        private static readonly CancellationTokenSource source = new CancellationTokenSource();
        /// <summary>
        /// Last filename used in local mode; a later CreateInstance call with an empty Filename
        /// falls back to it. It starts empty, and an empty name fails the rooted-path check, which
        /// throws.
        /// </summary>
        private static string LocalFilePath { get; set; } = string.Empty;
        private static readonly Logger _log = new(typeof(AddressManagerBuilder));
        /// <summary>
        /// Read from GlobalConfigStore on each CreateInstance call and passed to
        /// ServiceDiscoveryHelper.GetVariable to form the tenant-specific names of the registry and
        /// local-file variables.
        /// </summary>
        private static string Tenant { get; set; } = string.Empty;
        /// <summary>
        /// Chooses where addresses come from: local reads a file named by the builder or by an
        /// environment variable, and registry talks to registry URLs over HTTP.
        /// </summary>
        public enum ConfigurationFrom
        {
            local,
            registry,
        }
        /// <summary>
        /// Addresses this process has published, shared by all instances. It stays null until the
        /// first publish creates it; Publish appends to it and RemoveAddress trims it.
        /// </summary>
        public static List<AddressModel> CurrentPublishedAddress { get; set; }
        /// <summary>
        /// Must be called before any registry call, because it fills httpClients and sets the mode.
        /// An AddressFrequency below 15000 milliseconds is rejected (14999 throws, 15000 passes). A
        /// missing tenant ends the process with exit code -1. Otherwise it prepares the registry
        /// clients or the local file path, then starts the background sync without waiting for it.
        /// </summary>
        public async Task CreateInstance(ServiceDiscoveryModelBuilder serviceDiscoveryModelBuilder)
        {
            _log.Info("Service Discovery DLL Version:" + Assembly.GetAssembly(typeof(AddressManagerBuilder)).GetName().Version?.ToString());
            if (serviceDiscoveryModelBuilder.AddressFrequency < 15000)
            {
                throw new NotSupportedException("AddressFrequency should be more than 15000 Milliseconds");

            }
            _mode = (int)serviceDiscoveryModelBuilder.Mode;
            _log.Info("Constructor Called" + serviceDiscoveryModelBuilder.AddressFrequency);
            Tenant = GlobalConfigStore.Tenant;
            if (string.IsNullOrEmpty(Tenant))
            {

                // The logged folder is two directory levels above the assembly file: an assembly
                // at /app/bin/CalleTo.dll gives /app. Environment.Exit then ends the whole
                // process, not just this call.
                _log.Error($@"Tenant is not defined in the file {Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetAssembly(typeof(AddressManagerBuilder)).Location))} the format should be TTF_TENANT=yourtenant");
                Environment.Exit(-1);
            }
            if (serviceDiscoveryModelBuilder.Mode == ConfigurationFrom.registry)
            {
                try
                {
                    // ServicePointManager.SecurityProtocol is a process-wide static setting, not
                    // one scoped to the registry clients built here.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServiceCollection services = new ServiceCollection();
                    // Registers a named client whose primary handler sets ClientCertificateOptions
                    // to Manual. CreateClient below looks the client up by the same name, so the
                    // two strings must stay equal.
                    services.AddHttpClient("HttpClientWithSSLUntrusted").ConfigurePrimaryHttpMessageHandler(() =>
                    {
                        return new HttpClientHandler()
                        {
                            ClientCertificateOptions = ClientCertificateOption.Manual
                        };
                    });
                    // The ??= builds a service provider only on the first registry-mode call in
                    // the process. Later instances reuse that factory, and the ServiceCollection
                    // they build goes unused.
                    httpClientFactory ??= services.BuildServiceProvider().GetService<IHttpClientFactory>();
                    _log.Info($"AddressFrequency :{serviceDiscoveryModelBuilder.AddressFrequency}");
                    ServiceDiscoveryManager serviceDiscoveryManager = new ServiceDiscoveryManager();
                    _log.Info("ServiceDiscoveryManager Object Created");
                    // key is only the tenant-specific variable name, used in the log messages; the
                    // URL list itself comes from GetServiceRegistry.
                    var key = ServiceDiscoveryHelper.GetVariable("TTF_REGISTRY", Tenant);
                    var registryUrl = serviceDiscoveryManager.GetServiceRegistry();
                    _log.Info($@"{key} URL {registryUrl}");
                    // With no registry URL the method returns here, so the background sync is not
                    // started and httpClients stays empty.
                    if (string.IsNullOrEmpty(registryUrl))
                    {
                        _log.Error($@"Please check Environment Variable {key}");
                        return;
                    }
                    // Several registries can be listed, separated by semicolons. For example,
                    // 'urlA;;urlB' splits into urlA, an empty entry that is skipped, and urlB,
                    // giving two clients that are tried in that order.
                    foreach (var item in registryUrl.Split(';'))
                    {
                        _log.Info("Url after split using semicolon " + item);
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            // A bad entry, such as text that is not an absolute URI, fails only
                            // its own client; the remaining entries still each get one.
                            try
                            {
                                _log.Info("httpClientFactory Created");
                                // Each CreateClient call returns a new HttpClient over the
                                // factory's pooled handler; the BaseAddress set next ties this
                                // client to one registry.
                                var client = httpClientFactory.CreateClient(name: "HttpClientWithSSLUntrusted");
                                client.BaseAddress = new Uri(item);
                                _log.Info("BaseAddress");
                                ConfigureHttpClient(client);
                                _log.Info("Http client created with the Url " + item);
                                // Calling CreateInstance again on the same instance appends
                                // another set of clients after the existing ones.
                                httpClients.Add(client);
                            }
                            catch (Exception ex)
                            {

                                _log.Error("Exception in creating http client", ex);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A failure anywhere in registry setup is logged and swallowed, and execution
                    // still reaches the sync start below with whatever clients were added before
                    // it.
                    _log.Error("CreateInstance " + ex.Message, ex);
                }

            }
            else
            {
                // Local mode: an environment variable, named per tenant, can point at the address
                // file and takes priority over the builder's Filename.
                var environmentVariable = ServiceDiscoveryHelper.GetVariable("TTF_REGISTRYLOCAL", Tenant);
                _log.Info($"Checking Environment variable {environmentVariable} has value");
                var envvalue = ServiceDiscoveryHelper.GetEnvironmentVariable(environmentVariable);
                _log.Info($"Environment variable {environmentVariable} value is {envvalue}");
                if (!string.IsNullOrEmpty(envvalue))
                {

                    // When the variable is set, it must name an existing file; otherwise the call
                    // throws before the sync starts.
                    if (!File.Exists(envvalue))
                    {
                        throw new NotSupportedException($"File not found  {envvalue} Taking file from environment variable , please check environment {environmentVariable} has proper path");
                    }
                    _log.Info($"Overriding file which passed from constructor and considering environment variable '{environmentVariable}' value as a file name");
                    // Writes the path back into the caller's builder object, so the sync started
                    // below reads this file.
                    serviceDiscoveryModelBuilder.Filename = envvalue;
                    _log.Info("Configurations values will take from " + serviceDiscoveryModelBuilder.Filename);

                }
                else
                {

                    // An empty Filename reuses the path remembered from an earlier call, and a
                    // non-empty one becomes the remembered path for later calls.
                    if (string.IsNullOrEmpty(serviceDiscoveryModelBuilder.Filename))
                    {
                        serviceDiscoveryModelBuilder.Filename = LocalFilePath;
                    }
                    else
                    {
                        LocalFilePath = serviceDiscoveryModelBuilder.Filename;
                    }
                    _log.Info("Proceeding with file name from constructor");
                    // A relative name such as addresses.json throws here, even when a file of that
                    // name exists in the working directory.
                    if (!Path.IsPathRooted(serviceDiscoveryModelBuilder.Filename))
                    {
                        _log.Info("file is not PathRooted , please send absolute path with file name in filename parameter");
                        throw new FileNotFoundException("File not found  " + serviceDiscoveryModelBuilder.Filename);

                    }
                    _log.Info("File is PathRooted ");
                    if (!File.Exists(serviceDiscoveryModelBuilder.Filename))
                    {
                        _log.Info("file is not found  " + serviceDiscoveryModelBuilder.Filename);
                        throw new FileNotFoundException("File not found  " + serviceDiscoveryModelBuilder.Filename);
                    }
                }
            }
            // The returned task is discarded, so CreateInstance finishes without waiting for the
            // sync, and errors raised inside Start do not surface here. The builder and the
            // httpClients list object are both handed over.
            _ = SyncAddressManagerSingleton.Instance.Start(serviceDiscoveryModelBuilder, httpClients);
            // Completes at once; the method does no asynchronous waiting of its own.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Replaces any Accept entries with application/json, so each registry response is
        /// requested as JSON for the ReadAsAsync calls that parse it.
        /// </summary>
        private static void ConfigureHttpClient(HttpClient client)
        {
            client.DefaultRequestHeaders.Accept.Clear();
            _log.Info("Accept.Clear");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            _log.Info("MediaTypeWithQualityHeaderValue");
        }

        /// <summary>
        /// Returns the sync's cached dictionary when it exists and otherwise fetches one from the
        /// registries; either result goes through ServiceDiscoveryHelper.GetOrderedList. A fetched
        /// result is not written back to the cache. Any exception inside, including one from
        /// GetOrderedList, gives null.
        /// </summary>
        public async Task<ConcurrentDictionary<string, List<AddressModel>>> GetAddressList()
        {
            try
            {
                _log.Info("GetAddressList from cache");
                var result = SyncAddressManagerSingleton.GetCurrentAddresseslist();
                if (result == null)
                {
                    _log.Info("GetAddressList from API");
                    result = await CallServiceRegistryApi().ConfigureAwait(false);
                }
                else
                {
                    _log.Info($"GetAddressListCount {result.Count}");
                }
                return ServiceDiscoveryHelper.GetOrderedList(result);
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressList " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Looks up one service type. A cache hit orders the whole cached dictionary and returns
        /// the entry for serviceType. A miss, meaning either no cache or no such key, fetches from
        /// the registries. If every registry fails the result is null. If the answer lacks
        /// serviceType, the indexer throws KeyNotFoundException and the catch also returns null.
        /// </summary>
        public async Task<List<AddressModel>> GetAddressList(string serviceType)
        {
            try
            {

                _log.Info("GetAddressList by " + serviceType);
                if (SyncAddressManagerSingleton.GetCurrentAddresseslist() != null && SyncAddressManagerSingleton.GetCurrentAddresseslist().ContainsKey(serviceType))
                {
                    _log.Info("CurrentAddresseslist is not null");
                    return ServiceDiscoveryHelper.GetOrderedList(SyncAddressManagerSingleton.GetCurrentAddresseslist())[serviceType];
                }
                _log.Info("Address List is null so Getting Address  from API again");
                var res = await CallServiceRegistryApi().ConfigureAwait(false);
                if (res != null)
                {
                    _log.Info("API Returns Data:" + res.Count.ToString());
                    res = ServiceDiscoveryHelper.GetOrderedList(res);
                    return res[serviceType];
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressList " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Same flow as GetAddressList() but returns a ValueTask. When both the cache and the fetch
        /// give null, reading Count throws and the catch returns null.
        /// </summary>
        public async ValueTask<ConcurrentDictionary<string, List<AddressModel>>> GetAddressListValueTask()
        {
            try
            {
                _log.Info("GetAddressListValueTask start");
                var result = SyncAddressManagerSingleton.GetCurrentAddresseslist();
                if (result == null)
                {
                    _log.Info("GetAddressListValueTask is from api");
                    result = await CallServiceRegistryApi().ConfigureAwait(false);
                }

                _log.Info($"GetAddressListCount {result.Count}");
                return ServiceDiscoveryHelper.GetOrderedList(result);
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressListValueTask " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// ValueTask form of GetAddressList(serviceType), with the same cache-then-registry order
        /// and the same null results for a missing key or a failed fetch. The fetch is awaited
        /// without ConfigureAwait(false), so it resumes on the caller's context if there is one.
        /// </summary>
        public async ValueTask<List<AddressModel>> GetAddressListValueTask(string serviceType)
        {
            try
            {

                _log.Info("GetAddressListValueTask start " + serviceType);
                if (SyncAddressManagerSingleton.GetCurrentAddresseslist() != null && SyncAddressManagerSingleton.GetCurrentAddresseslist().ContainsKey(serviceType))
                {
                    _log.Info("CurrentAddresseslist is not null");
                    return ServiceDiscoveryHelper.GetOrderedList(SyncAddressManagerSingleton.GetCurrentAddresseslist())[serviceType];
                }
                _log.Info("Address List is null so Getting Address  from API again");
                var res = await CallServiceRegistryApi();
                if (res != null)
                {
                    _log.Info("API Returns Data:" + res.Count.ToString());
                    res = ServiceDiscoveryHelper.GetOrderedList(res);
                    return res[serviceType];
                }

                return null;
            }
            catch (Exception ex)
            {
                _log.Error("GetAddressListValueTask " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks each registry client, in list order, for the full address dictionary and returns
        /// the first successful body. A failed request, a non-success status or an unreadable body
        /// is logged, and the next client is tried. Returns null when every client fails or there
        /// are none, as in local mode.
        /// </summary>
        private async Task<ConcurrentDictionary<string, List<AddressModel>>> CallServiceRegistryApi()
        {
            _log.Info("CallServiceRegistryApi ");
            foreach (var httpClient in httpClients)
            {
                try
                {
                    _log.Info("Address List is null so Getting Address from API again");
                    // The leading slash makes this path replace any path in BaseAddress: with a
                    // base path of /reg/, the request goes to
                    // /api/v1/serviceregistry/serviceaddresses at the host root.
                    using (HttpResponseMessage response = await httpClient.GetAsync(new Uri("/api/v1/serviceregistry/serviceaddresses", UriKind.Relative)).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // ReadAsAsync comes from System.Net.Http.Formatting and parses the JSON
                        // body into the dictionary; a parse failure is caught like a network
                        // failure.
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
        /// Resolves template values in the given addresses against the GlobalRegistry entry of the
        /// sync cache. It changes the Address objects in place and returns the same list in
        /// Addresses. StatusCode 1 means success. StatusCode 0 covers an empty list, a missing or
        /// empty GlobalRegistry entry, and any exception, whose message becomes StatusMessage. A
        /// null addressitem or a null cache takes that exception path.
        /// </summary>
        public static async Task<ParsedAddress> AddressTemplateParse(List<Address> addressitem)
        {
            _log.Info("AddressTemplateParse Called");
            ParsedAddress parsedAddress = new ParsedAddress();
            try
            {
                if (addressitem.Count == 0)
                {
                    _log.Info("Incoming Address is null");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "Incoming Address is null";
                    return parsedAddress;
                }
                _log.Info("address item count check done");
                // Reads the cache directly; if the getter returns null, TryGetValue throws and the
                // catch turns that into StatusCode 0.
                if (!SyncAddressManagerSingleton.GetCurrentAddresseslist().TryGetValue("GlobalRegistry", out List<AddressModel> GlobalRegistry))
                {
                    _log.Info("GlobalRegistry key is not found");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "GlobalRegistry key is not found";
                    return parsedAddress;
                }
                _log.Info("GlobalRegistry is available in CurrentAddresseslist");
                if (GlobalRegistry.Count == 0)
                {
                    _log.Info("GlobalRegistry AddressModel is null");
                    parsedAddress.StatusCode = 0;
                    parsedAddress.StatusMessage = "GlobalRegistry AddressModel is null";
                    return parsedAddress;
                }
                _log.Info("GlobalRegistry has count");
                // Flattens the Addresses of every GlobalRegistry entry into one list. When two
                // entries share a key, Find below takes the first one in this order.
                List<Address> addressesThatRequireTransformation = GlobalRegistry.SelectMany(s => s.Addresses).ToList();
                _log.Info("SelectMany Completed");
                foreach (Address item in addressitem)
                {

                    // Contains is used rather than StartsWith, and Replace removes every
                    // occurrence of the marker. For example, Value 'Template:GlobalRegistry.Auth'
                    // looks up key 'Auth'. If no address has that key, the value is left
                    // unchanged.
                    if (!string.IsNullOrEmpty(item.Value) && item.Value.Contains("Template:GlobalRegistry."))
                    {

                        var template = addressesThatRequireTransformation.Find(w => w.Key == item.Value.Replace("Template:GlobalRegistry.", ""));
                        if (template != null)
                        {
                            _log.Info("Incoming Address Item.Value Replaced" + item.Value);
                            // Overwrites the caller's object, so the caller sees the resolved
                            // value even without reading the returned ParsedAddress.
                            item.Value = template.Value;
                        }
                    }
                }
                parsedAddress.StatusCode = 1;
                parsedAddress.StatusMessage = "Success";
                parsedAddress.Addresses = addressitem;
                _log.Info("Parsed Address Success");
            }
            catch (Exception ex)
            {
                _log.Error("AddressTemplateParse " + ex.Message, ex);
                parsedAddress.StatusCode = 0;
                parsedAddress.StatusMessage = ex.Message;
            }
            _log.Info("Parsed Address Returned");
            return parsedAddress;
        }

        /// <summary>
        /// Publishes one address to the registry's publish path, or only records it in
        /// CurrentPublishedAddress in local mode; see Publish.
        /// </summary>
        public async Task<BaseResponse> PublishAddress(AddressModel addressModel)
        {
            return await Publish(addressModel, "api/v1/serviceregistry/publish").ConfigureAwait(false);
        }
        /// <summary>
        /// Publishes a batch in one request to the local publish path. Unlike PublishAddress, it
        /// does not check the mode, does not stamp process details and does not add the models to
        /// CurrentPublishedAddress.
        /// </summary>
        public async Task<BaseResponse> PublishLocalAddress(List<AddressModel> addressModel)
        {
            return await PublishLocalAddress(addressModel, "api/v1/serviceregistry/publish/local").ConfigureAwait(false);
        }

        private async Task<BaseResponse> PublishLocalAddress(List<AddressModel> addressModels, string publishRelativeUrl)
        {
            try
            {

                // Sends to the first registry whose /health answers with success, after the
                // retries in HealthCheckServiceRegistryUrl. With no healthy registry, the call
                // ends with StatusCode 0 and nothing is posted.
                var (result, registryClient) = await HealthCheckServiceRegistryUrl("PublishAddress").ConfigureAwait(false);
                if (!result)
                {
                    _log.Warn("Publish Failed after retry");
                    return new BaseResponse() { StatusCode = 0, StatusMessage = "Publish Failed after retry" };
                }
                var serviceAddressDataModels = new List<ServiceAddressDataModel>();
                _log.Info("Looping all service discovery address");
                foreach (AddressModel addressModel in addressModels)
                {
                    // Each model is copied field by field into the wire type. A blank UniqueKey
                    // gets a new GUID in the sent copy only, while the caller's model keeps its
                    // own key. RouteMap is not among the fields copied here.
                    ServiceAddressDataModel serviceAddressDataModel = new ServiceAddressDataModel()
                    {
                        Addresses = addressModel.Addresses,
                        HealthCheckAddress = addressModel.HealthCheckAddress,
                        ServerName = addressModel.ServerName,
                        ServiceName = addressModel.ServiceName,
                        ServiceType = addressModel.ServiceType,
                        ServiceSubType = addressModel.ServiceSubType,
                        Audience = addressModel.Audience,
                        UniqueKey = string.IsNullOrWhiteSpace(addressModel.UniqueKey) ? Guid.NewGuid().ToString() : addressModel.UniqueKey,
                        DoHealthCheckAfter = addressModel.DoHealthCheckAfter,
                        ServerIp = addressModel.ServerIp,
                        HostName = addressModel.HostName,
                        ApplicationPath = addressModel.ApplicationPath,
                        EntryPoint = addressModel.EntryPoint,
                        VersionNumber = addressModel.VersionNumber,
                        ProcessName = addressModel.ProcessName,
                        ProcessId = addressModel.ProcessId,
                    };
                    serviceAddressDataModels.Add(serviceAddressDataModel);

                }

                _log.Info("PostAsJsonAsync called with publishRelativeUrl " + publishRelativeUrl);
                // The path has no leading slash, so it is appended to the BaseAddress path: a base
                // of /reg/ gives /reg/api/v1/serviceregistry/publish/local, while /reg without a
                // trailing slash drops the reg segment. A non-success status throws and ends in
                // the catch with StatusCode 0 and the stack trace.
                using (HttpResponseMessage response = await registryClient.PostAsJsonAsync(publishRelativeUrl, serviceAddressDataModels).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var parsedResponse = await response.Content.ReadAsAsync<BaseResponse>().ConfigureAwait(false);
                    _log.Info($"PostAsJsonAsync result:{parsedResponse}");
                    return parsedResponse;
                }


            }
            catch (Exception ex)
            {
                _log.Error("PublishLocalAddress " + ex.Message, ex);
                return new BaseResponse() { StatusCode = 0, StatusCustomMessage = ex.StackTrace, StatusMessage = "Failed" };
            }

        }


        /// <summary>
        /// Stamps the process details from GlobalConfigStore onto the caller's addressModel,
        /// overwriting what it held, before either branch runs. In local mode the model is only
        /// appended to CurrentPublishedAddress. In registry mode it is sent to a healthy registry
        /// and recorded only when the response's StatusCode is 1. Publishing the same model twice
        /// records it twice.
        /// </summary>
        private async Task<BaseResponse> Publish(AddressModel addressModel, string publishRelativeUrl)
        {
            try
            {

                addressModel.ServerIp = GlobalConfigStore.IP;
                addressModel.HostName = GlobalConfigStore.HostName;
                addressModel.ApplicationPath = GlobalConfigStore.ApplicationPath;
                addressModel.EntryPoint = GlobalConfigStore.EntryPoint;
                addressModel.VersionNumber = GlobalConfigStore.VersionNumber;
                addressModel.ProcessName = GlobalConfigStore.ProcessName;
                addressModel.ProcessId = GlobalConfigStore.ProcessId;

                // _mode is 0 until CreateInstance runs, so an instance that was never initialised
                // takes this local branch.
                if (_mode == (int)ConfigurationFrom.local)
                {
                    _log.Info("Local Publish, will not add in registry or redis");
                    if (CurrentPublishedAddress == null)
                    {
                        CurrentPublishedAddress = new List<AddressModel> { };
                    }
                    CurrentPublishedAddress.Add(addressModel);
                    return new BaseResponse() { StatusCode = 1, StatusMessage = "Added in CurrentPublishedAddress" };
                }
                var (result, registryClient) = await HealthCheckServiceRegistryUrl("PublishAddress").ConfigureAwait(false);
                if (!result)
                {
                    _log.Warn("Publish Failed after retry");
                    return new BaseResponse() { StatusCode = 0, StatusMessage = "Publish Failed after retry" };
                }
                // A blank UniqueKey is replaced by a new GUID in this sent copy only; the model
                // added to CurrentPublishedAddress keeps its original key.
                ServiceAddressDataModel serviceAddressDataModel = new ServiceAddressDataModel()
                {
                    Addresses = addressModel.Addresses,
                    HealthCheckAddress = addressModel.HealthCheckAddress,
                    ServerName = addressModel.ServerName,
                    ServiceName = addressModel.ServiceName,
                    ServiceType = addressModel.ServiceType,
                    ServiceSubType = addressModel.ServiceSubType,
                    Audience = addressModel.Audience,
                    UniqueKey = string.IsNullOrWhiteSpace(addressModel.UniqueKey) ? Guid.NewGuid().ToString() : addressModel.UniqueKey,
                    DoHealthCheckAfter = addressModel.DoHealthCheckAfter,
                    HostName = addressModel.HostName,
                    ApplicationPath = addressModel.ApplicationPath,
                    EntryPoint = addressModel.EntryPoint,
                    VersionNumber = addressModel.VersionNumber,
                    ProcessName = addressModel.ProcessName,
                    ProcessId = addressModel.ProcessId,
                    ServerIp = addressModel.ServerIp,
                    RouteMap = addressModel.RouteMap
                };
                _log.Info("Calling PostAsJsonAsync with " + publishRelativeUrl);
                using (HttpResponseMessage response = await registryClient.PostAsJsonAsync(publishRelativeUrl, serviceAddressDataModel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var parsedResponse = await response.Content.ReadAsAsync<BaseResponse>().ConfigureAwait(false);
                    // A null body is returned as null, and nothing is recorded.
                    if (parsedResponse != null)
                    {
                        _log.Info($"Result Code {parsedResponse.StatusCode}");
                        if (parsedResponse.StatusCode == 1)
                        {
                            _log.Info("PostAsJsonAsync success for " + publishRelativeUrl);
                            if (CurrentPublishedAddress == null)
                            {
                                CurrentPublishedAddress = new List<AddressModel> { };
                            }
                            CurrentPublishedAddress.Add(addressModel);
                        }
                    }
                    return parsedResponse;
                }

            }
            catch (Exception ex)
            {
                _log.Error("Publish " + ex.Message, ex);
                return new BaseResponse() { StatusCode = 0, StatusCustomMessage = ex.StackTrace, StatusMessage = "Failed" };
            }

        }

        /// <summary>
        /// Always goes to the registries and never to the cache: each client is tried in order, and
        /// the first successful body for serviceType is returned. When all fail or there are no
        /// clients, the result is a model with StatusCode 0 rather than null.
        /// </summary>
        public async Task<ServicesAddressDataModel> GetAddressListFromAPI(string serviceType)
        {

            _log.Info("GetAddressListFromAPI " + serviceType);
            foreach (var httpClient in httpClients)
            {
                try
                {

                    // serviceType is appended to the host-root path exactly as given; this code
                    // does no escaping.
                    using (HttpResponseMessage response = await httpClient.GetAsync(new Uri("/api/v1/serviceregistry/serviceaddress/" + serviceType, UriKind.Relative)).ConfigureAwait(false))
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

            return new ServicesAddressDataModel() { StatusCode = 0, StatusCustomMessage = "Exception", StatusMessage = "Failed" };

        }
        /// <summary>
        /// In local mode it refuses with StatusCode 2 and sends nothing. Otherwise it deletes the
        /// entry at the first healthy registry. When the response's StatusCode is 1, it also
        /// removes the first record in CurrentPublishedAddress with the same service type and
        /// unique key. A null response body throws inside the block and ends as StatusCode 0 with
        /// the exception message.
        /// </summary>
        public async Task<BaseResponse> RemoveAddress(string serviceType, string uniquekey)
        {
            try
            {
                if (_mode == (int)ConfigurationFrom.local)
                {
                    _log.Warn("Removing address from local is denied");
                    return new BaseResponse() { StatusCode = 2, StatusMessage = "Removing address from local is denied" };
                }
                var (result, registryClient) = await HealthCheckServiceRegistryUrl("RemoveAddress").ConfigureAwait(false);
                if (!result)
                {
                    _log.Warn("RemoveAddress Failed after retry");
                    return new BaseResponse() { StatusCode = 0, StatusMessage = "RemoveAddress failed after retry" };
                }
                // The leading slash resolves the delete path from the host root, like the read
                // paths. serviceType and uniquekey are inserted without escaping.
                using (HttpResponseMessage response = await registryClient.DeleteAsync(new Uri("/api/v1/serviceregistry/remove/" + serviceType + "/" + uniquekey, UriKind.Relative)).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var parsedResponse = await response.Content.ReadAsAsync<BaseResponse>().ConfigureAwait(false);
                    if (parsedResponse.StatusCode == 1)
                    {
                        _log.Info("Remove Address Success for serviceType:" + serviceType + " and uniquekey " + uniquekey);
                        // The ?. skips the search when nothing has been published. Only the first
                        // match is removed, so a model published twice leaves one copy behind.
                        var record = CurrentPublishedAddress?.Find(w => w.UniqueKey == uniquekey && w.ServiceType == serviceType);
                        if (record != null)
                        {
                            bool removed = CurrentPublishedAddress.Remove(record);
                            _log.Info($"Item Removed from the currentPublishedAddress :removed status is {removed}");
                        }
                    }
                    return parsedResponse;
                }

            }
            catch (Exception ex)
            {
                _log.Error("RemoveAddress " + ex.Message, ex);
                return new BaseResponse() { StatusCode = 0, StatusCustomMessage = ex.Message, StatusMessage = "Failed" };
            }
        }
        /// <summary>
        /// Probes /health on each client in order and returns the first one that answers with a
        /// success status. After each full pass without success it waits 5 seconds, counts a retry,
        /// and gives up once retry exceeds Constant.RetryConstant. With RetryConstant at 2, passes
        /// run at retry 0, 1 and 2; retry then becomes 3 and it returns (false, null) after three
        /// waits. With no clients it only waits before failing.
        /// </summary>
        private async Task<(bool, HttpClient)> HealthCheckServiceRegistryUrl(string Operation)
        {
            _log.Info("HealthCheckServiceRegistryUrl");
            var retry = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        foreach (var httpClient in httpClients)
                        {
                            try
                            {
                                // A thrown request, such as a refused connection, is caught just
                                // below and the next client is tried; a non-success status also
                                // moves on to the next client.
                                using (var response = await httpClient.GetAsync(new Uri("/health", UriKind.Relative)).ConfigureAwait(false))
                                {
                                    if (response.IsSuccessStatusCode)
                                    {
                                        _log.Info($"Service discovery api ({httpClient.BaseAddress}) is healthy ");
                                        return (true, httpClient);
                                    }
                                    else
                                    {
                                        if (retry > Constant.RetryConstant)
                                        {
                                            return (false, null);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                _log.Warn($"Service discovery api ({httpClient.BaseAddress}) is down (retry....)");
                            }
                        }

                        _log.Info($"Retrying {retry} the operation {Operation}");
                        // The wait comes between passes, not between clients, so one pass probes
                        // every client back to back.
                        await Task.Delay(5000);
                        retry += 1;
                        if (retry > Constant.RetryConstant)
                        {
                            return (false, null);
                        }
                    }
                    catch (HttpRequestException)
                    {
                        if (retry > Constant.RetryConstant) { return (false, null); }
                        _log.Error($"Catch block retrying  {retry} the  operation {Operation}");
                        await Task.Delay(5000).ConfigureAwait(false);
                        retry += 1;
                    }
                };


            }
            catch (Exception ex)
            {
                _log.Error("HealthCheckServiceRegistryUrl " + ex.Message, ex);
                return (false, null);
            }
            // Reached only when the shared token is cancelled before a healthy registry is found.
            return (false, null);
        }




        /// <summary>
        /// Skips the cache and always fetches from the registries. A successful result replaces the
        /// sync cache through SetCurrentAddresseslist and is returned exactly as fetched, without
        /// the GetOrderedList step the other read methods apply.
        /// </summary>
        public async Task<ConcurrentDictionary<string, List<AddressModel>>> ForceGetAddressListValueTask()
        {
            try
            {

                _log.Info("ForceGetAddressListValueTask is from api");
                var result = await CallServiceRegistryApi().ConfigureAwait(false);
                // No registry answered: the cached addresses stay, and null tells the caller.
                if (result == null)
                {
                    return null;
                }
                _log.Info("SetCurrentAddresseslist");
                SyncAddressManagerSingleton.SetCurrentAddresseslist(result);
                _log.Info($"GetAddressListCount {result.Count}");
                return result;
            }
            catch (Exception ex)
            {
                _log.Error("ForceGetAddressListValueTask " + ex.Message, ex);
                return null;
            }
        }
    }
}

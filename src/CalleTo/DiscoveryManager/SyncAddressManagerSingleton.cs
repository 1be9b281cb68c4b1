/*
 * Holds one process-wide map from service type to address lists and hands
 * ServiceDiscoveryHelper.GetOrderedList of it to callbacks. Start chooses the source from the
 * builder's mode. In registry mode it fetches once over HTTP and invokes the builder callback,
 * then enters a poll loop unless one is already running. The poll loop refetches, changes the
 * shared delay and fires every accumulated callback on a pool task. In file mode it reads a JSON
 * file once and invokes the callback. The first registry-mode Start only completes when its poll
 * loop exits.
 */
using System.Collections.Concurrent;
using System.Net.Http.Formatting;
using CalleTo.Model;
using Logger = Drarano.Core.Logger.Logger;
using CalleTo.Helper;

namespace CalleTo.DiscoveryManager
{
    public sealed class SyncAddressManagerSingleton
    {
        private static readonly Logger _log = new Logger(typeof(SyncAddressManagerSingleton));
        /// <summary>
        /// Lazy uses its default thread-safe mode, so the private constructor runs only once even
        /// under concurrent first access.
        /// </summary>
        private static readonly Lazy<SyncAddressManagerSingleton> lazy = new(() => new SyncAddressManagerSingleton());
        /// <summary>
        /// Delay in milliseconds between polls, given to Task.Delay; Start and the poll loop both
        /// overwrite it.
        /// </summary>
        private static int frequency;
        /// <summary>
        /// Null until a fetch or file load succeeds, so GetCurrentAddresseslist can return null
        /// early; it is replaced as a whole reference, never edited in place.
        /// </summary>
        private ConcurrentDictionary<string, List<AddressModel>> CurrentAddresseslist;
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can test and set it in one
        /// step.
        /// </summary>
        private static int isRunning = 0;
        /// <summary>
        /// Grows by one entry on every registry-mode Start that carries a callback, so the same
        /// callback passed twice is invoked twice per poll.
        /// </summary>
        private Action<ConcurrentDictionary<string, List<AddressModel>>> mulitidelegates;
        /// <summary>
        /// The source is private and this class never calls Cancel on it, so the poll loop's token
        /// check stays false.
        /// </summary>
        private static readonly CancellationTokenSource source = new CancellationTokenSource();
        private static readonly CancellationToken token = source.Token;
        public static SyncAddressManagerSingleton Instance { get { return lazy.Value; } }
        private SyncAddressManagerSingleton()
        {

        }
        public static ConcurrentDictionary<string, List<AddressModel>> GetCurrentAddresseslist()
        {
            return Instance.CurrentAddresseslist;
        }
        /// <summary>
        /// Replaces the shared map, but the next successful poll overwrites whatever is set here.
        /// </summary>
        public static void SetCurrentAddresseslist(ConcurrentDictionary<string, List<AddressModel>> keyValuePairs)
        {
            Instance.CurrentAddresseslist = keyValuePairs;
        }
        public async Task Start(ServiceDiscoveryModelBuilder serviceDiscoveryModelBuilder, List<HttpClient> httpClient)
        {
            try
            {
                frequency = serviceDiscoveryModelBuilder.AddressFrequency;
                // An IP from the global config takes precedence; only an empty one falls back to
                // ServiceDiscoveryHelper.GetIPv4.
                if (string.IsNullOrEmpty(Drarano.Core.GlobalConfigStore.IP))
                {
                    ServiceDiscoveryHelper.IpAddress = ServiceDiscoveryHelper.GetIPv4();
                }
                else
                {
                    ServiceDiscoveryHelper.IpAddress = Drarano.Core.GlobalConfigStore.IP;
                }
                _log.Info("Updated one time local frequency from address frequency");
                if (serviceDiscoveryModelBuilder.Mode == AddressManagerBuilder.ConfigurationFrom.registry)
                {
                    if (serviceDiscoveryModelBuilder.ActionCallBack != null)
                    {
                        // Added before the first fetch, so this callback is run once by the code
                        // below and again on every poll iteration.
                        mulitidelegates += serviceDiscoveryModelBuilder.ActionCallBack;
                    }
                    _log.Info("Start called");
                    // CallGetAllAddressApi catches its own errors and reports them as StatusCode 1
                    // for success, -1 for HTTP failure or 0 for other errors.
                    RegistryApiResponse registryAPIResponse = await CallGetAllAddressApi(httpClient).ConfigureAwait(false);//initial call

                    // On failure the map keeps its earlier value and the initial callback is
                    // skipped; the poll loop still delivers the map later.
                    if (registryAPIResponse.StatusCode == 1)
                    {
                        CurrentAddresseslist = registryAPIResponse.Apiresponse;
                        if (serviceDiscoveryModelBuilder.ActionCallBack != null)
                        {
                            try
                            {
                                // The catch keeps a throwing callback from skipping the poll loop
                                // start below.
                                serviceDiscoveryModelBuilder.ActionCallBack.Invoke(ServiceDiscoveryHelper.GetOrderedList(CurrentAddresseslist));
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Initial Callback failed", ex);
                            }
                        }
                    }
                    else
                    {
                        _log.Warn("Initial call to service discovery failed");
                    }
                    _log.Info($"SyncAddressManager status is-running :{isRunning == 1}");
                    // isRunning is static and only guards the poll loop; the initial fetch and
                    // callback above still run on every Start call. The check and set are one
                    // atomic step, so of two concurrent Start calls only one starts the loop.
                    if (Interlocked.CompareExchange(ref isRunning, 1, 0) == 0)
                    {
                        try
                        {
                            _log.Info("SyncAddressManager is start running");
                            // Awaited, so this Start call stays pending for as long as the loop
                            // runs; the finally resets the flag so a later Start can begin a new
                            // loop if this one ends.
                            await SyncAddressManager(serviceDiscoveryModelBuilder.AddressFrequency, httpClient).ConfigureAwait(false);
                        }
                        finally
                        {
                            isRunning = 0;
                            _log.Info("Start method finally block called");
                        }
                    }
                    else
                    {
                        _log.Info("SyncAddressManager is already running");
                    }
                }
                else
                {
                    // File mode runs once: no polling and no callback is added to the multicast
                    // delegate.
                    ServiceRegistryLocal(serviceDiscoveryModelBuilder);
                }
            }
            catch (Exception ex)
            {
                // Errors from any step, including file reading and JSON parsing, are logged and
                // not rethrown, so the returned task completes normally.
                _log.Error("Start " + ex.Message, ex);
            }
        }
        private void ServiceRegistryLocal(ServiceDiscoveryModelBuilder serviceDiscoveryModelBuilder)
        {
            string path = serviceDiscoveryModelBuilder.Filename;
            _log.Info("Service Registry File location " + path);
            if (File.Exists(path))
            {
                _log.Info("File Exists " + path);
                string json = File.ReadAllText(path);
                _log.Info("File ReadAllText Done");
                // A file that deserializes to null or has no connectors leaves the current map
                // unchanged and runs no callback.
                ConnectorsModel addressModellocal = Newtonsoft.Json.JsonConvert.DeserializeObject<ConnectorsModel>(json);
                _log.Info("DeserializeObject ConnectorsModel");
                if (addressModellocal?.Connectors != null && addressModellocal.Connectors.Count > 0)
                {
                    _log.Info("DeserializeObject Success");
                    // Example: connectors with ServiceType A, B, A give the groups [A1, A2] and
                    // [B]. Each group has at least one item, so item[0] below is always valid. A
                    // null ServiceType would make TryAdd throw ArgumentNullException, which
                    // Start's catch logs.
                    List<List<AddressModel>> groups = addressModellocal.Connectors.GroupBy(u => u.ServiceType).Select(grp => grp.ToList()).ToList();
                    _log.Info("GroupBy and Select is Success");
                    ConcurrentDictionary<string, List<AddressModel>> serviceRegistery = new ConcurrentDictionary<string, List<AddressModel>>();
                    _log.Info("Start Preparing your Addresses");
                    foreach (var item in groups)
                    {
                        serviceRegistery.TryAdd(item[0].ServiceType, item);
                    }
                    _log.Info($"Address List Prepared and Count is {serviceRegistery.Count}");
                    this.CurrentAddresseslist = serviceRegistery;
                    if (serviceDiscoveryModelBuilder.ActionCallBack != null)
                    {
                        // Unlike the registry path, this call is not wrapped, so a throwing
                        // callback ends in Start's outer catch after the map has already been
                        // replaced.
                        serviceDiscoveryModelBuilder.ActionCallBack.Invoke(ServiceDiscoveryHelper.GetOrderedList(CurrentAddresseslist));
                        _log.Info("Delegate Invoked and Completed");
                    }
                    else
                    {
                        _log.Info("Delegate (no callback method)");
                    }
                }
                else
                {
                    _log.Info("addressModellocal?.Connectors is null while DeserializeObject");
                }
            }
            else
            {
                _log.Warn("Service registry file not exists");
            }
        }
        /// <summary>
        /// Polls until the token is cancelled. The inner catch logs an error from one iteration and
        /// lets the loop continue.
        /// </summary>
        private static async Task SyncAddressManager(int AddressFrequency, List<HttpClient> httpClients)
        {
            _log.Info("SyncAddressManager Start");
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        _log.Info("SyncAddressManagerCall GetAll AddressApi");
                        RegistryApiResponse registryAPIResponse = await CallGetAllAddressApi(httpClients).ConfigureAwait(false);
                        _log.Info($"registryAPIResponse.StatusCode {registryAPIResponse.StatusCode}");
                        switch (registryAPIResponse.StatusCode)
                        {
                            // Example: with AddressFrequency 15000, an HTTP failure drops the
                            // delay to 5000 ms. It stays there until a successful poll restores
                            // 15000.
                            case -1:
                                {
                                    frequency = 5000;
                                    _log.Warn("Api Status is -1 so decreasing frequency from 15 sec to 5 sec");
                                    break;
                                }
                            // A success with a null body, or StatusCode 0, leaves both the map and
                            // the current delay unchanged.
                            case 1:
                                {
                                    if (registryAPIResponse.Apiresponse != null)
                                    {
                                        Instance.CurrentAddresseslist = registryAPIResponse.Apiresponse;
                                        frequency = AddressFrequency;
                                    }
                                    else
                                    {
                                        _log.Warn("Exception case triggered in SyncAddressManager");
                                    }
                                    break;
                                }
                            default:
                                {
                                    _log.Warn("Exception case triggered in SyncAddressManager");
                                    break;
                                }
                        }
                        // Callbacks run after every poll whatever its outcome, receiving the last
                        // good map, which may still be null if no fetch has succeeded.
                        if (Instance.mulitidelegates != null)
                        {
                            // Fire-and-forget so a slow callback does not hold up polling; a
                            // callback slower than the delay can overlap the next call. Exceptions
                            // are caught inside because nothing awaits this task.
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    Instance.mulitidelegates.Invoke(ServiceDiscoveryHelper.GetOrderedList(Instance.CurrentAddresseslist));
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception while invoke multi cast delegate", ex);
                                }
                            });
                        }
                        else
                        {
                            _log.Warn("Instance.mulitidelegates is null");
                        }
                        _log.Info($"Waiting Frequency Time {frequency}");
                        await Task.Delay(frequency).ConfigureAwait(false);
                        _log.Info("Waiting Frequency Time Completed");
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error in While loop", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error in SyncManager", ex);
                await Task.Delay(5000, token);
            }

        }
        /// <summary>
        /// Tries the clients in list order and returns on the first success. Each failure
        /// overwrites the status, so an all-failed result reflects the last client's error. A null
        /// or empty list returns the new response with no status set here.
        /// </summary>
        private static async Task<RegistryApiResponse> CallGetAllAddressApi(List<HttpClient> httpClients)
        {
            _log.Info("CallGetAllAddressApi start");
            RegistryApiResponse registryAPIResponse = new RegistryApiResponse();
            if (httpClients != null)
            {
                _log.Info($"CallGetAllAddressApi httpClients count:{httpClients.Count}");
                foreach (var httpClient in httpClients)
                {
                    try
                    {
                        _log.Info("CallGetAllAddressApi inside DefaultRequestHeaders.Clear");
                        // Default headers persist on a client across requests, so clearing first
                        // stops the global headers from piling up as duplicates on repeated polls;
                        // it also drops any other default headers set on these clients.
                        httpClient.DefaultRequestHeaders.Clear();
                        _log.Info("CallGetAllAddressApi inside DefaultRequestHeaders.Success");
                        foreach (var item in AddressManagerBuilder.GlobalHeaders)
                        {
                            _log.Info("CallGetAllAddressApi inside CustomHeader");
                            httpClient.DefaultRequestHeaders.Add(item.Key, item.Value);
                        }
                        // The relative URI resolves against the client's BaseAddress.
                        using (HttpResponseMessage response = await httpClient.GetAsync(new Uri("/api/v1/serviceregistry/serviceaddresses", UriKind.Relative)).ConfigureAwait(false))
                        {
                            // A non-success status code throws HttpRequestException, which records
                            // -1 and moves on to the next client.
                            response.EnsureSuccessStatusCode();
                            _log.Info($"Service Registry is  up and running at {httpClient.BaseAddress}");
                            // Errors reading or deserializing the body are not
                            // HttpRequestException, so they record StatusCode 0 and the next
                            // client is tried.
                            registryAPIResponse.Apiresponse = await response.Content.ReadAsAsync<ConcurrentDictionary<string, List<AddressModel>>>().ConfigureAwait(false);
                            registryAPIResponse.StatusCode = 1;
                            registryAPIResponse.StatusMessage = "Success";
                            _log.Info("CallGetAllAddressApi Success");
                            return registryAPIResponse;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        registryAPIResponse.StatusCode = -1;
                        registryAPIResponse.StatusMessage = "Exception";
                        _log.Error("Service Registry is not up and running", ex);
                    }
                    catch (Exception ex)
                    {
                        registryAPIResponse.StatusCode = 0;
                        registryAPIResponse.StatusMessage = "Exception";
                        _log.Error("Exception-CallGetAllAddressApi " + ex.Message, ex);
                    }
                }
            }
            // Reached only when every client failed or there were no clients.
            return registryAPIResponse;
        }
    }
}

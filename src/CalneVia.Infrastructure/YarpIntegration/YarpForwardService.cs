using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Caching;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Utility;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using CalneVia.Infrastructure.YarpIntegration.Models;
using CalneVia.Infrastructure.YarpIntegration.Transformation;
using Yarp.ReverseProxy.Forwarder;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Model;
using CalneVia.Infrastructure.Exceptions;
using System;

namespace CalneVia.Infrastructure.YarpIntegration
{
    /// <summary>
    /// Drarano aggregation engine. Uses YARP HttpForwarder purely as the outbound execution transport, 
    /// while keeping all high-level orchestration logic within a customized DAG workflow layer.
    /// </summary>
    public class YarpForwardService
    {
        private readonly IHttpForwarder _httpForwarder;
        private readonly IProxyConfigProvider _proxyConfigProvider;
        private readonly Dictionary<string, ServiceModel> _serviceModels;
        private readonly IYarpConfigProvider _configProvider;
        private readonly HttpMessageInvoker _httpInvoker;
        private readonly ProxyForwardHelper _forwardHelper;
        private readonly ICacheService _cacheService;
        private static readonly ILoggerV2 _logger = new Logger(typeof(YarpForwardService));

        public YarpForwardService(
            IHttpForwarder httpForwarder,
            IProxyConfigProvider proxyConfigProvider,
            IYarpConfigProvider configProvider,
            Dictionary<string, ServiceModel> serviceModels,
            ProxyForwardHelper forwardHelper,
            ICacheService cacheService
            )
        {
            _httpForwarder = httpForwarder;
            _proxyConfigProvider = proxyConfigProvider;
            _configProvider = configProvider;
            _httpInvoker = new HttpMessageInvoker(new SocketsHttpHandler());
            _serviceModels = serviceModels;
            _forwardHelper = forwardHelper;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Process the aggregation request by executing all forward steps in the correct order
        /// </summary>
        public async Task ProcessAggregation(HttpContext context)
        {
            // This is shared by every step of this request. It maps a requestId to the cache hash
            // key of its request.
            var requestIdToHashKey = new Dictionary<string, string>();
            var method = context.Request.Method;
            var path = $"{context.Request.PathBase}{context.Request.Path}";

            try
            {
                // The method is logged as the key and the path as its value.
                _logger.Info("Processing aggregation", new Dictionary<string, string>()
                {{method, path}});

                /* Resolve ServiceKey from HttpContext
                 * - Required for accessing the correct ServiceModel and cluster mappings */
                if (!context.Items.TryGetValue("ServiceKey", out var keyObj) || keyObj is not string key)
                    throw new UnauthorizedAccessException("Service key not found.");

                // Resolve aggregation configuration
                if (!_serviceModels.TryGetValue(key, out var serviceModel)) throw new KeyNotFoundException("Aggregation config not found.");

                // Route resolution -> Find matching route/config for pipeline
                var routeConfig = ProxyForwardHelper.GetRouteConfigForRequest(serviceModel, method, path);
                // From here on routeConfig is non-null.
                if (routeConfig == null) 
                    throw new InvalidOperationException($"No route found for {method} {path}");

                // Passthrough shortcut: if any/route-level handler=passthrough, forward directly to backend without aggregation/DAG processing.
                var passthroughForward = routeConfig.forward
                    .SelectMany(f => f)
                    .FirstOrDefault(kv =>
                        string.Equals(routeConfig?.mapping?.handler, "passthrough", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kv.Value?.mapping?.handler, "passthrough", StringComparison.OrdinalIgnoreCase));

                // FirstOrDefault on a KeyValuePair returns default (null key, null value) when
                // nothing matches, so comparing with default means "no passthrough". A route-level
                // passthrough handler matches the first entry of the first group and ignores the
                // other forwards. A route with no forward entries never matches, even with a
                // passthrough handler.
                if (!passthroughForward.Equals(default(KeyValuePair<string, Forward>)))
                {
                    var proxyConfigForPassthrough = _proxyConfigProvider.GetConfig();
                    // The forwarder writes the backend response directly to the client, so nothing
                    // below runs for passthrough.
                    await ForwardPassthroughAsync(context, key, routeConfig, passthroughForward, proxyConfigForPassthrough);
                    return;
                }

                // Read and optionally transform original inbound request body for aggregation flow.
                var originalBody = await HttpBodyUtils.ReadRequestBodyAsync(context);
                // Without mapping.request the raw inbound body is what every step receives.
                var requestBody = originalBody;
                if (!string.IsNullOrEmpty(routeConfig?.mapping?.request) && !string.IsNullOrWhiteSpace(requestBody))
                {
                    // Parsing first makes invalid JSON fail with a JsonException before the
                    // transformation runs. A whitespace-only body skips this and is forwarded
                    // unchanged.
                    var requestJson = JsonNode.Parse(requestBody)?.ToJsonString();
                    requestBody = JsonataTransformationHelper.TransformJsonOrThrow(requestJson, routeConfig.mapping.request);
                }

                // Creating the DAG (Directed Acyclic Graph) Workflow
                var results = new Dictionary<string, StepResult>();
                // The proxy config is read once, so all steps of this request see the same
                // snapshot.
                var proxyConfig = _proxyConfigProvider.GetConfig();

                // Transform pipeline definitions (JSON) into executable node objects for DAG.
                var nodes = new List<PipelineStepNode>();

                // Kick off parallel and sequential aggregation requests.
                foreach (var forward in routeConfig!.forward)
                {
                    // Every node built from one group receives only its own entry as Forwards, and
                    // all nodes share the same results and requestIdToHashKey dictionaries, which
                    // are locked where steps running in parallel read or write them.
                    foreach (var forwardConfig in forward.Select(entry => entry.Value))
                    {
                        nodes.Add(new PipelineStepNode
                        {
                            Id = forwardConfig.requestId,
                            DependsOn = forwardConfig.dependsOn ?? new List<string>(),
                            Action = async () =>
                            {
                                var executionContext = new AggregationExecutionContext
                                {
                                    OriginalContext = context,
                                    OriginalRequestBody = requestBody,
                                    ServiceKey = key,
                                    Forwards = forward.Where(entry => entry.Value == forwardConfig).ToDictionary(entry => entry.Key, entry => entry.Value),
                                    Results = results,
                                    ProxyConfig = proxyConfig,
                                    RouteConfig = routeConfig,
                                    RequestIdToHashKey = requestIdToHashKey
                                };
                                await ExecuteAggregationStep(executionContext);
                            }
                        });
                    }
                }

                // Execute DAG pipeline by dependency order + parallel branches.
                var dag = new DagExecutor(nodes);
                await dag.ExecuteAsync();

                // Final response aggregation: choose status, prepare headers, and transform output per routeConfig.
                var finalStatusCode = 200;
                if (results.Count > 0)
                {
                    // The first result whose status is not exactly 200 sets the reply status, so a
                    // 201 or 204 step also replaces 200. With no results, or all 200, the reply is
                    // 200. For example, a:200, b:404, c:500 enumerated in that order gives 404.
                    finalStatusCode = results.Values.FirstOrDefault(result => result.StatusCode != 200)?.StatusCode ?? 200;
                }

                var message = StepExecutionHelper.BuildStepStatusMessage(results, routeConfig.forward);
                var aggregated = new AggregatedResponse { Message = message, Results = results };
                // The header step receives the full serialized aggregate, not the transformed
                // reply body.
                var aggregatedJson = System.Text.Json.JsonSerializer.Serialize(aggregated);
                // Headers are prepared before anything is written, because once the body write
                // starts the response headers can no longer change.
                await AggregationResponseTransformer.PrepareFinalResponseHeader(routeConfig, context, aggregatedJson);
                var responseJson = AggregationResponseTransformer.BuildFinalResponseJson(aggregated, routeConfig);

                // Content type and status must also be set before WriteAsync starts the response.
                context.Response.ContentType = "application/json";
                context.Response.StatusCode = finalStatusCode;
                await context.Response.WriteAsync(responseJson).ConfigureAwait(false);

                _logger.Info($"Aggregation completed successfully for {method} {path}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing aggregation", ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Forward a request directly to backend without aggregation transformation/DAG processing.
        /// This is used when mapping.handler = passthrough.
        /// </summary>
        private async Task ForwardPassthroughAsync(
            HttpContext originalContext,
            string serviceKey,
            Route routeConfig,
            KeyValuePair<string, Forward> forwardEntry,
            IProxyConfig proxyConfig)
        {
            var path = originalContext.Request.PathBase + originalContext.Request.Path;
            var cachedItemKeyValues = _cacheService.GetAllKeyValuePairs();
            // Passthrough has no earlier step results, so an empty string stands in for depending
            // requests.
            var requestContext = await HttpTransformationContextBuilder.GetRequestDetailJsonString(
                originalContext,
                "",
                path,
                routeConfig.request.path,
                cachedItemKeyValues);

            // Transform path if defined in route mapping config
            var transformedPath = await ForwardPathTransformer.TransformForwardPath(originalContext, forwardEntry, routeConfig, requestContext);

            // Keep the transformed path for forwarding transport; YARP default transformer uses originalContext path/query.
            var transformedRequestData = await RequestTransformationHelper.TransformAsync(
                originalContext.Request.Method,
                forwardEntry.Value,
                requestContext,
                transformedPath);

            // The transformed path may carry a query. For example "/v2/items?id=5" sets Path
            // "/v2/items" and QueryString "?id=5". Without a '?', the inbound query string is
            // kept. The part before '?' is escaped as in a URI, and must start with '/' or the
            // PathString conversion throws ArgumentException.
            if (!string.IsNullOrEmpty(transformedPath))
            {
                // Be careful... YARP updates query string after path transforming when default request transformers run.
                var parts = transformedPath.Split('?', 2);
                originalContext.Request.Path = PathString.FromUriComponent(parts[0]);

                if (parts.Length > 1)
                {
                    originalContext.Request.QueryString = new QueryString("?" + parts[1]);
                }
            }

            // Resolve cluster from condition 
            var requestConditionValue = _forwardHelper.ExtractRequestConditionValue(
                forwardEntry.Value.forward?.condition,
                requestContext);

            var cluster = ProxyForwardHelper.ResolveClusterIdForVersion(
                forwardEntry.Key,
                forwardEntry.Value.minServiceVersion,
                forwardEntry.Value.serviceSubtype,
                YarpClusterConfigLoader.ClusterMappings,
                forwardEntry.Value.forward?.protocol,
                requestConditionValue);

            var proxyConfigForCluster = _forwardHelper.ResolveCluster(proxyConfig, cluster);
            var destination = _forwardHelper.PickDestination(originalContext, proxyConfigForCluster);
            var destinationUri = ProxyForwardHelper.BuildDestinationUri(
                destination,
                forwardEntry.Value.forward.path);

            var transformer = new CustomHttpTransformer(
                _configProvider, 
                serviceKey,
                originalContext.Request.Method, 
                forwardEntry.Value,
                transformedRequestData,
                _cacheService,
                new Dictionary<string, string>()
                );

            // The passthrough default is 300000 ms (5 minutes), while aggregation steps default to
            // 15000 ms (15 seconds).
            var requestConfig = new ForwarderRequestConfig
            {
                ActivityTimeout = proxyConfigForCluster?.HttpRequest?.ActivityTimeout ?? TimeSpan.FromMilliseconds(300000)
            };

            // The counter is decremented in finally so it stays balanced when forwarding throws.
            destination.ConcurrentRequestCount++;
            try
            {
                using var handler = new HttpClientHandler();

                using var invoker = new HttpMessageInvoker(handler);

                var error = await _httpForwarder.SendAsync(
                    originalContext,
                    destinationUri.GetLeftPart(UriPartial.Authority),
                    invoker,
                    requestConfig,
                    transformer).ConfigureAwait(continueOnCapturedContext: false);

                if (error != ForwarderError.None)
                {
                    // The error feature or its exception may be null. The thrown exception still
                    // carries the requestId.
                    var ex = originalContext.GetForwarderErrorFeature()?.Exception;
                    _logger.Error($"Error forwarding passthrough step '{forwardEntry.Value.requestId}': {ex}");
                    throw new ForwardFailedException(forwardEntry.Value.requestId, ex);
                }
            }
            finally
            {
                destination.ConcurrentRequestCount--;
            }
        }

        private async Task ExecuteAggregationStep(AggregationExecutionContext context)
        {
            // Only an empty group is caught here. It logs and returns without adding any result.
            if (context.Forwards?.Count == 0)
            {
                _logger.Warn("No forward steps configured.");
                return;
            }

            var originalContext = context.OriginalContext;
            var serviceKey = context.ServiceKey;
            var forwards = context.Forwards;
            var results = context.Results;
            var requestIdToHashKey = context.RequestIdToHashKey;
            var proxyConfig = context.ProxyConfig;
            var routeConfig = context.RouteConfig;

            // The service key must contain at least one '.', e.g. "orders.v1". "orders" throws.
            // This check sits outside the try, so it is not logged by the catch below.
            if (serviceKey.Split('.').Length < 2) throw new ArgumentException($"Invalid service key format {serviceKey}");
            try
            {
                foreach (var forward in forwards!)
                {
                    var forwardConfig = forward.Value;
                    var path = originalContext.Request.PathBase + originalContext.Request.Path;
                    var originalMethod = originalContext.Request.Method;

                    // The cache snapshot is re-read for every forward so that entries stored by
                    // earlier steps are visible to later ones.
                    var cachedItemKeyValues = _cacheService.GetAllKeyValuePairs();
                    string processedDependingRequests;
                    lock (results) lock (requestIdToHashKey)
                        processedDependingRequests = StepExecutionHelper.PrepareDependencies(
                            forwardConfig,
                            results,
                            cachedItemKeyValues,
                            requestIdToHashKey);
                    
                    // Actual request followed by context
                    var requestTransformContext = await HttpTransformationContextBuilder.GetRequestDetailJsonString(
                        originalContext,
                        processedDependingRequests,
                        path,
                        routeConfig!.request.path,
                        cachedItemKeyValues);


                    // Verify if condition in mapping.request must run
                    bool shouldExecute;
                    lock (results)
                        shouldExecute = StepExecutionHelper.ShouldExecuteStep(forwardConfig,
                            requestTransformContext,
                            results);
                    if (!shouldExecute) continue;

                    // Transform path if defined in route mapping config
                    string transformedPath = await ForwardPathTransformer.TransformForwardPath(originalContext, forward, routeConfig, requestTransformContext);

                    // Transform request body if defined in route mapping config
                    var transformedRequestData =
                        await RequestTransformationHelper.TransformAsync(originalMethod, forwardConfig, requestTransformContext, transformedPath);

                    // If cache exists for current request, skip executing and get from cache
                    var handleCache = await ForwardCacheManager.TryHandleCacheForForwardStep(forwardConfig, results,
                        transformedRequestData.HashKey, _cacheService);
                    
                    if (handleCache)
                    {
                        _logger.Info($"Step '{forwardConfig.requestId}' served from cache.");
                        // Track mapping for this request ID to its hash key for future dependency substitution
                        lock (requestIdToHashKey)
                            requestIdToHashKey[forwardConfig.requestId] = transformedRequestData.HashKey;
                        // On a cache hit no destination is picked and ConcurrentRequestCount is
                        // not touched.
                        continue;
                    }

                    // Apply transformed request syntax above to the current execution.
                    var basePath = forwardConfig.forward.path;
                    
                    // Resolve cluster from condition 
                    var requestConditionValue = _forwardHelper.ExtractRequestConditionValue(
                        forwardConfig.forward?.condition,
                        requestTransformContext);

                    var cluster = ProxyForwardHelper.ResolveClusterIdForVersion(
                        forward.Key,
                        forwardConfig.minServiceVersion,
                        forwardConfig.serviceSubtype,
                        YarpClusterConfigLoader.ClusterMappings,
                        forwardConfig.forward?.protocol,
                        requestConditionValue);

                    var proxyConfigForCluster = _forwardHelper.ResolveCluster(proxyConfig, cluster);
                    var destination = _forwardHelper.PickDestination(originalContext, proxyConfigForCluster);
                    var destinationUri = ProxyForwardHelper.BuildDestinationUri(
                        destination,
                        basePath);

                    // Prepare step context
                    var stepContext = await _forwardHelper.CreateStepContext(originalContext, transformedPath);
                    // Form bodies are copied above; any other body is the (route-mapped) request
                    // body, which every step receives unless its own mapping replaces it.
                    if (stepContext.Request.ContentLength == null && !string.IsNullOrEmpty(context.OriginalRequestBody))
                    {
                        var bodyBytes = System.Text.Encoding.UTF8.GetBytes(context.OriginalRequestBody);
                        stepContext.Request.Body = new MemoryStream(bodyBytes);
                        stepContext.Request.ContentLength = bodyBytes.Length;
                    }

                    // Prepare transformer with current service key and request body for body preprocessing in the transformer.
                    var transformer = new CustomHttpTransformer(
                        _configProvider,
                        serviceKey, 
                        originalContext.Request.Method, 
                        forwardConfig,
                        transformedRequestData,
                        _cacheService,
                        requestIdToHashKey
                    );

                    // Executing the step with the correct ActivityTimeout (configured or derived)
                    destination.ConcurrentRequestCount++;
                    // Same pairing as the increment above: the finally block restores the counter
                    // whether the send succeeds or throws.
                    try
                    {
                        // Send the request to the destination using the forwarder and capture the response for aggregation.
                        var content =
                            await SendRequestToDestination(stepContext, destinationUri, transformer, forwardConfig, proxyConfigForCluster);

                        // Convert the response content to a structured object for aggregation.
                        var jsonText = _forwardHelper.ParseResponseContent(content, stepContext.Response.StatusCode, forwardConfig.requestId);

                        // Store the response in the context for subsequent steps or dependencies.
                        var result = new StepResult
                        {
                            StatusCode = stepContext.Response.StatusCode,
                            Result = jsonText,
                            Headers = stepContext.Response.Headers.ToDictionary(h => h.Key, h => h.Value.ToString())
                        };
                        // The result is keyed by requestId, so a repeated requestId overwrites the
                        // earlier result.
                        lock (results)
                            results[forwardConfig.requestId] = result;
                    }
                    finally
                    {
                        destination.ConcurrentRequestCount--;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to process forward step", ex);
                throw;
            }
        }

        private async Task<string> SendRequestToDestination(
            HttpContext stepContext,
            Uri uri,
            CustomHttpTransformer transformer,
            Forward forward,
            ClusterConfig cluster)
        {
            // The response feature is replaced so the backend body goes into this memory stream
            // instead of to the client, and is read back below.
            var memory = new MemoryStream();
            stepContext.Features.Set<IHttpResponseBodyFeature>(new StepResponseFeature(memory));

            // When the cluster sets no ActivityTimeout, the default is 15000 ms, i.e. 15 seconds.
            var requestConfig = new ForwarderRequestConfig
            {
                ActivityTimeout = cluster?.HttpRequest?.ActivityTimeout ?? TimeSpan.FromMilliseconds(15000)
            };

            using var handler = new HttpClientHandler();

            using var invoker = new HttpMessageInvoker(handler);
            var error = await _httpForwarder.SendAsync(
                stepContext,
                uri.GetLeftPart(UriPartial.Authority),
                invoker,
                requestConfig,
                transformer).ConfigureAwait(continueOnCapturedContext: false);

            // This runs before the error check, so it also applies when forwarding failed.
            // int.Parse throws FormatException if the returned code is not numeric.
            var stepResponseCode = StepExecutionHelper.GetStepResponseCode(stepContext, forward);
            stepContext.Response.StatusCode = int.Parse(stepResponseCode);

            // error handling
            if (error != ForwarderError.None)
            {
                var ex = stepContext.GetForwarderErrorFeature()?.Exception;

                _logger.Error($"Error forwarding step '{forward.requestId}': {ex}");
                throw new ForwardFailedException(forward.requestId, ex);
            }

            // read content - safe for empty body
            memory.Position = 0;

            // Disposing the reader also disposes the memory stream. An empty body reads as an
            // empty string.
            using var reader = new StreamReader(memory);
            return await reader.ReadToEndAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}

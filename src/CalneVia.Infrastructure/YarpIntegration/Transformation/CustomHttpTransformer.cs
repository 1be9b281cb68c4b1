/*
 * Per-forward YARP transformer that shapes one outgoing step request and its reply. On the request
 * side it keeps YARP's default handling, then overrides the method and URI. It then adds the
 * pre-computed transformed headers and body and logs the request with the client address. On the
 * response side, a passthrough handler only checks for a forwarder error and logs. Otherwise it
 * builds a JSON context from the reply, caches it under the transformed request's hash key,
 * records requestId to hash key in the shared map, and applies the header transformation and then
 * the body transformation.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Contracts.Interfaces;
using CalneVia.Infrastructure.Caching;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Plugins;
using CalneVia.Infrastructure.Utility;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;
using Yarp.ReverseProxy.Forwarder;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
    public class CustomHttpTransformer : HttpTransformer
    {
        private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(CustomHttpTransformer));
        private readonly IYarpConfigProvider _configProvider;
        private readonly string _serviceKey;
        private readonly string _method;
        private readonly Forward _forward;
        private readonly TransformedRequestData _transformed;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Map of requestId to hash key that can be shared with other transformers. Writes here
        /// lock the dictionary instance itself, so other users need the same lock to see a
        /// consistent map.
        /// </summary>
        private readonly Dictionary<string, string> _requestIdToHashKey;


        public CustomHttpTransformer(IYarpConfigProvider configProvider, string serviceKey, string
            originalMethod, Forward forward, TransformedRequestData transformed, ICacheService
            cacheService, Dictionary<string, string>
    requestIdToHashKey)
        {
            _configProvider = configProvider;
            _serviceKey = serviceKey;
            _method = originalMethod;
            _forward = forward;
            _transformed = transformed;
            _cacheService = cacheService;
            _requestIdToHashKey = requestIdToHashKey;
        }

        public override async ValueTask TransformRequestAsync(HttpContext httpContext,
            HttpRequestMessage proxyRequest, string destinationPrefix)
        {
            // The base call copies the client's request onto the proxy request first; every step
            // below overrides or adds to that.
            await base.TransformRequestAsync(httpContext, proxyRequest, destinationPrefix);

            string realIp = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();

            if (string.IsNullOrWhiteSpace(realIp))
            {
                var remoteIp = httpContext.Connection.RemoteIpAddress;
                if (remoteIp?.IsIPv4MappedToIPv6 == true)
                    remoteIp = remoteIp.MapToIPv4();

                realIp = remoteIp?.ToString();
            }


            // The forward's configured method replaces the client's, so a client GET can be sent
            // as POST. Without a configured method, the client's method stays.
            if (!string.IsNullOrEmpty(_forward?.forward?.method))
            {
                proxyRequest.Method = new HttpMethod(_forward.forward.method);
            }


            // TrimEnd removes only trailing whitespace. The URI rebuilt from the trimmed prefix,
            // the client path and its query string replaces the one the base call set.
            var cleanPath = httpContext.Request.Path.Value?.TrimEnd();

            proxyRequest.RequestUri = RequestUtilities.MakeDestinationAddress(
                destinationPrefix.Trim(),
                new PathString(cleanPath),
                httpContext.Request.QueryString
            );


            // Headers and body are applied before logging, so the log shows what is actually sent.
            await CustomRequestTransform.ApplyTransformedRequestData(proxyRequest, _transformed, httpContext);
            await ProxyLoggingHelper.WriteRequestLogAsync(_forward, proxyRequest.RequestUri.AbsoluteUri, proxyRequest, realIp);
        }

        /// <summary>
        /// Returning true lets YARP send the possibly replaced response to the client. False is
        /// returned, before any transformation, when the service key has no model.
        /// </summary>
        public async override ValueTask<bool> TransformResponseAsync(HttpContext httpContext,
               HttpResponseMessage proxyResponse)
        {
            await base.TransformResponseAsync(httpContext, proxyResponse);

            if (_forward?.mapping?.handler?.Equals("passthrough", StringComparison.OrdinalIgnoreCase) == true)
            {
                // A recorded forwarder error is thrown even on passthrough, so the failure reaches
                // the caller.
                CheckForwarderError(httpContext, _forward.requestId);

                await ProxyLoggingHelper.WriteResponseLogAsync(_forward, proxyResponse);

                _logger.Info($"Passthrough response for {_forward.requestId}, status: {proxyResponse.StatusCode}");
                return true;
            }

            _logger.Info($"Starting response transformation for requestId{_forward.requestId}.");

            CheckForwarderError(httpContext, _forward.requestId);

            if (!_configProvider.ServiceModels.ContainsKey(_serviceKey))
                return false;

            _logger.Info($"Transformation block found for method: {_method}. Applying transformations requestId:{_forward.requestId}.");

            var transformationStepContext = await HttpTransformationContextBuilder.GetResponseDetailJsonString(proxyResponse, _cacheService);

            // The hash key is recorded for this requestId only when the cache write reports
            // success. The lock serializes concurrent forwards writing the shared map.
            if (await ForwardCacheManager.SetForwardCacheWithHash(_cacheService, transformationStepContext, _forward, _transformed.HashKey))
            {
                lock (_requestIdToHashKey)
                    _requestIdToHashKey[_forward.requestId] = _transformed.HashKey!;
            }

            // The context is built a second time after the cache write, and this second string
            // feeds both the header and body transformations.
            var responseTransformationContextWithCache = await HttpTransformationContextBuilder.GetResponseDetailJsonString(proxyResponse, _cacheService);

            // Await all transformations
            await CustomResponseTransform.ApplyResponseHeaderTransformation(_forward, proxyResponse, responseTransformationContextWithCache);

            _logger.Info($"HeaderTransformation Applied for requestId{_forward.requestId}, Added HeaderCount: {_forward?.forward?.headers?.Count}");

            await ProxyLoggingHelper.WriteResponseLogAsync(_forward, proxyResponse);

            // Body transformation runs last, after the response log. It receives the hash key so
            // that expressions naming this requestId are rewritten to it.
            await CustomResponseTransform.ApplyResponseBodyTransformation(_forward, proxyResponse, responseTransformationContextWithCache, _transformed.HashKey);

            return true;
        }

        /// <summary>
        /// Turns an error that YARP recorded on the context into an HttpRequestException carrying
        /// the error kind and optional requestId, with the original as inner exception. Does
        /// nothing when no exception is recorded.
        /// </summary>
        private void CheckForwarderError(HttpContext httpContext, string? requestId = null)
        {
            var error = httpContext.Features.Get<IForwarderErrorFeature>();

            if (error?.Exception is not null)
            {
                _logger.Error($"Forwarder exception message: { error.Exception.Message}");
                _logger.Error($"Forwarder exception stack trace: { error.Exception.StackTrace}");
                throw new HttpRequestException(
                    requestId != null
                        ? $"YARP forwarder error for {requestId} ({error.Error})"
                        : $"YARP forwarder error ({error.Error})",
                      error.Exception);
            }
        }
    }
}

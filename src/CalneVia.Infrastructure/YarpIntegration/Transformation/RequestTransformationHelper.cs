using System.Text;
using Newtonsoft.Json;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Caching.Helper;
using CalneVia.Infrastructure.Plugins;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation;

public static class RequestTransformationHelper
{
    private static readonly ILogger _logger = new Logger(typeof(RequestTransformationHelper));

    /// <summary>
    ///     Transforms the request body, headers, and form fields for an outgoing HTTP request according to the given
    ///     forwarding configuration.
    ///     Applies header, body, and form transformations (if defined in mapping) using the provided context JSON, and
    ///     generates a cache key hash.
    /// </summary>
    /// <param name="originalMethod">The original HTTP method of the incoming request (e.g., "GET", "POST").</param>
    /// <param name="forward">
    ///     The forwarding configuration containing mapping rules and the original request path/method
    ///     template.
    /// </param>
    /// <param name="transformationContext">The JSON string representing the request context used for JSONata transformations.</param>
    /// <param name="transformedPath">
    ///     The path (after any template substitution) that will be used for cache key generation and
    ///     request hashing.
    /// </param>
    /// <returns>
    ///     A <see cref="TransformedRequestData" /> object containing the transformed body, headers, form fields, and
    ///     generated hash key.
    /// </returns>
    public static async Task<TransformedRequestData> TransformAsync(
        string originalMethod,
        Forward forward,
        string transformationContext,
        string transformedPath)
    {
        var transformed = new TransformedRequestData();

        var transformedHeaders = await GetTransformedHeadersAsync(forward, transformationContext);
        // Multiple values for a header are joined with commas into one entry; a later key with the
        // same name overwrites the earlier one.
        foreach (var kv in transformedHeaders) transformed.Headers[kv.Key] = string.Join(",", kv.Value);

        var transformedRequestBody = await GetTransformedRequestBodyAsync(forward, transformationContext);

        transformed.FormFields = await GetTransformedFormAsync(forward, transformationContext);


        // A null body leaves Body at its default null; an empty string from a missing mapping is
        // still assigned and hashed.
        if (transformedRequestBody != null) transformed.Body = transformedRequestBody;
        // The configured forward method wins over the incoming one, so the cache key reflects the
        // method actually sent downstream.
        var method = forward.forward.method ?? originalMethod;
        // The key is built from the transformed body and headers, so two different client requests
        // that map to the same outgoing request share one key.
        transformed.HashKey =
            CacheKeyGenerator.GenerateKey(method, transformedPath, transformed.Body,
                transformed.Headers); // here hash is generated for the transformed body and headers not for the original request body and headers  

        return transformed;
    }

    /// <summary>
    ///     Applies the Headers transformation expression (JSONata) to construct headers dynamically.
    ///     Returns an empty dictionary if no header mapping is defined or the transformed result is empty.
    /// </summary>
    public static async Task<Dictionary<string, string>> GetTransformedHeadersAsync(
        Forward forward,
        string requestTransformationContext)
    {
        try
        {
            var mapping = forward.mapping;
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.requestHeader))
            {
                _logger.Warn($"RequestId: {forward.requestId} - Mapping is null or requestHeader is empty.");
                return new Dictionary<string, string>();
            }

            // Throws if the expression yields nothing or "undefined", so the check below only
            // guards against an all-whitespace result.
            var transformedJson = JsonataTransformationHelper.TransformJsonOrThrow(requestTransformationContext,
                mapping.requestHeader);


            if (string.IsNullOrWhiteSpace(transformedJson))
            {
                _logger.Warn($"RequestId: {forward.requestId} - Transformed Headers is empty.");
                return new Dictionary<string, string>();
            }


            // The JSONata result must be a flat object of string values; nested objects or arrays
            // make deserialization throw, and that is logged and rethrown.
            var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(transformedJson) ??
                          new Dictionary<string, string>();

            _logger.Info($"RequestId: {forward.requestId} - Headers successfully transformed.");
            return headers;
        }
        catch (Exception ex)
        {
            _logger.Error($"RequestId: {forward.requestId} - Error transforming headers: {forward.mapping?.requestHeader}", ex);
            // Errors are rethrown after logging, so a bad header mapping fails the whole transform
            // rather than sending no headers.
            throw;
        }
    }

    public static async Task<string> GetTransformedRequestBodyAsync(
        Forward forward,
        string requestTransformationContext)
    {
        try
        {
            var mapping = forward.mapping;
            var expression = mapping?.request;
            var pluginName = mapping?.plugin;

            // Neither a JSONata expression nor a plugin means the body is sent empty rather than
            // failing.
            if (string.IsNullOrEmpty(expression) && string.IsNullOrEmpty(pluginName))
            {
                _logger.Warn("No request mapping expression or plugin provided for requestId:" + forward.requestId +
                             " Body will be empty.");
                return "";
            }

            // When both are set the plugin takes precedence, and the expression is passed to it as
            // its mapping argument instead of being evaluated here.
            if (!string.IsNullOrEmpty(pluginName))
            {
                var mapper = PluginLoader.Instance.GetOrLoadMapper(pluginName, mapping.handler);
                if (mapper == null)
                {
                    _logger.Warn(
                        $"Plugin '{pluginName}' could not be loaded. requestId:{forward.requestId} Body will be empty.");
                    return "";
                }

                // The plugin receives the whole context JSON as UTF-8 bytes, not the original
                // request body.
                var bodyBytes = Encoding.UTF8.GetBytes(requestTransformationContext);
                var result = await mapper.MapRequestAsync(bodyBytes, "application/json", expression);
                _logger.Info($"Request body transformed using plugin: {pluginName}");
                return Encoding.UTF8.GetString(result.Body);
            }

            var transformedBody =
                JsonataTransformationHelper.TransformJsonOrThrow(requestTransformationContext, expression);
            _logger.Info("Request body transformed using JSONata.");
            return transformedBody;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error transforming request body for requestId: {forward?.requestId}", ex);
            throw;
        }
    }

    public static async Task<Dictionary<string, string>> GetTransformedFormAsync(
        Forward forward,
        string requestTransformationContext)
    {
        try
        {
            var mapping = forward.mapping;
            // Form mapping reuses the body expression and is only attempted when that expression
            // references "$.form"; the same expression therefore also produces the body.
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.request) ||
                !mapping.request.Contains("$.form"))
            {
                _logger.Warn($"RequestId: {forward.requestId} - Mapping is null or FormMapping is empty.");
                return new Dictionary<string, string>();
            }
            var formExpression = mapping.request;

            var transformedJson = JsonataTransformationHelper.TransformJsonOrThrow(requestTransformationContext,
                formExpression);


            if (string.IsNullOrWhiteSpace(transformedJson))
            {
                _logger.Warn($"RequestId: {forward.requestId} - Transformed Form is empty.");
                return new Dictionary<string, string>();
            }


            var form = JsonConvert.DeserializeObject<Dictionary<string, string>>(transformedJson) ??
                       new Dictionary<string, string>();

            _logger.Info($"RequestId: {forward.requestId} - Form successfully transformed.");
            return form;
        }
        catch (Exception ex)
        {
            // The message logs the header mapping, not the form expression that failed.
            _logger.Error($"RequestId: {forward.requestId} - Error transforming Form: " +
                          forward.mapping?.requestHeader, ex);
            throw;
        }
    }
}

/*
 * Rewrites a step's proxied response according to its forward mapping. Header mapping output is
 * added to the response headers. The body is replaced either by a plugin mapper or by a JSONata
 * expression evaluated over the response context. Errors are logged and rethrown, so a bad
 * expression or plugin fails the step.
 */
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using CalneVia.Application.Models;
using CalneVia.Contracts.Interfaces;
using CalneVia.Infrastructure.Plugins;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
    public static class CustomResponseTransform
    {

        private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(CustomResponseTransform));

        /// <summary>
        /// Evaluates mapping.responseHeader over the context. The result must be a JSON object of
        /// string values, each appended to the proxied response headers. No expression, or an empty
        /// result, leaves the headers unchanged.
        /// </summary>
        public static async Task ApplyResponseHeaderTransformation(
                    Forward forward,
                    HttpResponseMessage proxyResponse,
                    string responseTransformationContext)
        {
            var mapping = forward.mapping;
            if (mapping == null || string.IsNullOrEmpty(mapping.responseHeader))
                return;

            // Runs outside the try, so expression errors propagate without the error log below.
            var json = JsonataTransformationHelper.TransformJsonOrThrow(responseTransformationContext, mapping.responseHeader);

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                foreach (var header in headers)
                {
                    proxyResponse.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    _logger.Info($"Header transformed: {header.Key} = {header.Value} for requestId{forward.requestId}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while applying header transformation for requestId {forward.requestId}" +
                    $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Chooses the body rewrite: a named plugin takes precedence over the expression, and
        /// without a plugin only JSON bodies are transformed.
        /// </summary>
        public static async Task ApplyResponseBodyTransformation(
            Forward forward,
            HttpResponseMessage proxyResponse,
            string responseTransformationContext,
            string hashKey)
        {
            var mapping = forward.mapping;

            if (proxyResponse == null) return;

            var originalContent = proxyResponse.Content;

            try
            {
                // A missing content type defaults to application/json, so an untyped body still
                // goes to the JSONata branch.
                string? contentType = originalContent.Headers.ContentType?.MediaType ?? "application/json";
                string? mappingExpression = mapping?.response;
                string? pluginName = mapping?.plugin;

                // With neither an expression nor a plugin, the body stays exactly as received.
                if (string.IsNullOrEmpty(mappingExpression) && string.IsNullOrEmpty(pluginName))
                {
                    _logger.Warn($"No response mapping expression/plugin provided for requestId {forward.requestId}.");
                    return;
                }

                // The plugin is resolved by its name together with the mapping handler. The mapper
                // gets the raw bytes, the content type and the expression, which may be null.
                IRequestResponseMapper? mapper = string.IsNullOrEmpty(pluginName)
                    ? null
                    : PluginLoader.Instance.GetOrLoadMapper(pluginName, mapping!.handler);

                HttpContent newContent;

                if (mapper is not null)
                {
                    var rawBytes = await originalContent.ReadAsByteArrayAsync();
                    var mapped = await mapper.MapResponseAsync(rawBytes, contentType, mappingExpression!);
                    // The mapper's own content type and byte length replace the original content
                    // headers.
                    newContent = new ByteArrayContent(mapped.Body);
                    newContent.Headers.ContentType = new MediaTypeHeaderValue(mapped.ContentType);
                    newContent.Headers.ContentLength = mapped.Body.Length;
                }
                else if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
                {
                    // Every occurrence of the requestId as a whole name is replaced by the hash key,
                    // e.g. $.step1.body becomes $.<hashKey>.body when requestId is step1, while
                    // $.step10 stays. A null hashKey removes the occurrences.
                    var updatedMappingExpression = Regex.Replace(mappingExpression!, $@"(?<!\w){Regex.Escape(forward.requestId)}(?!\w)", hashKey ?? string.Empty);
                    // The transformed JSON keeps the original media type and is re-encoded as
                    // UTF-8.
                    var transformedJson = JsonataTransformationHelper.TransformJsonOrThrow(responseTransformationContext, updatedMappingExpression);
                    newContent = new StringContent(transformedJson, Encoding.UTF8, contentType);
                }
                else
                {
                    _logger.Info($"Skipping responseBody transformation because content type '{contentType}' is not JSON for requestId:{forward.requestId}.");
                    return;
                }

                // Replacing Content discards the original content headers; only the new content's
                // headers travel onward.
                proxyResponse.Content = newContent;

                _logger.Info($"Response transformation applied using {(mapper is not null ? "plugin" : "JSONata")} for requestId:{forward.requestId}.");
            }
            catch (Exception ex)
            {
                _logger.Error("Error transforming response body", ex);
                throw;
            }
        }
    }

}

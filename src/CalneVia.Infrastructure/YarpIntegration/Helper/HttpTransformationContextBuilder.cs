using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using CalneVia.Application.Interfaces;
using CalneVia.Infrastructure.Utility;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Helper;

public static class HttpTransformationContextBuilder
{
    private static readonly ILogger _logger = new Logger(typeof(HttpTransformationContextBuilder));
    /// <summary>
    /// Builds a JSON string representation of the HTTP request details..
    /// </summary>
    /// <param name="context">The HttpContext containing the HTTP request information.</param>
    /// <param name="DependencyResults">Additional dependency results to include in the JSON.</param>
    /// <param name="ActualRequestPath">The actual request path.</param>
    /// <param name="routePathtemplate">The route path template.</param>
    /// <param name="CacheKeys">Cache keys related to the request.</param>
    /// <returns>A JSON string representing the request details.</returns>
    public static async Task<string> GetRequestDetailJsonString(HttpContext context,
        string DependencyResults,
        string ActualRequestPath,
        string routePathtemplate,
        Dictionary<string, object> CacheKeys)
    {

        // Build the context object
        var contextObject = await HttpRequestJsonBuilder.BuildFromHttpRequestAsync(
            context.Request,
            routePathtemplate,
            ActualRequestPath,
            CacheKeys,
            DependencyResults
        );

       // Convert the object to a JSON string
       return contextObject.ToJsonString();
    }
    
    /// <summary>
    /// Constructs a JSON string representing the HTTP response details.
    /// This includes the response body, headers, and cache keys.
    /// </summary>
    /// <param name="httpResponse">The HTTP response message from the proxied service.</param>
    /// <param name="cacheService">The cache service for retrieving cached data.</param>
    /// <returns>A JSON string representing the response details.</returns>
    public static async Task<string> GetResponseDetailJsonString(HttpResponseMessage httpResponse,
        ICacheService cacheService)
    {
        // Every cached key/value pair is embedded in each response context, so JSONata expressions
        // can read cache entries.
        var cacheKeys = cacheService.GetAllKeyValuePairs();
        if (httpResponse == null)
            throw new ArgumentNullException(nameof(httpResponse),
                "The HTTP Response cannot be null Proxied Destination returned null response.");

        // Parse Headers
        var headersDict = new Dictionary<string, object>();
        foreach (var header in httpResponse.Headers)
        {
            var values = header.Value.ToArray();
            // Single-valued headers become a plain string and multi-valued ones an array, so
            // expressions must handle both shapes.
            headersDict[header.Key] = values.Length == 1 ? values[0] : values;
        }

        // Parse Response Body
        JsonNode responseBody = new JsonObject();

        // Only content headers are checked here; content headers such as Content-Type are not
        // copied into headersDict, which holds only response headers.
        if (httpResponse.Content != null)
        {
            var contentType = httpResponse.Content.Headers.ContentType?.MediaType ?? "";
            // Non-JSON bodies are not read at all and appear as an empty object.
            if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
                try
                {
                    var content = await httpResponse.Content.ReadAsStringAsync();
                    // Whitespace-only content keeps the empty object; a JSON "null" body gives
                    // null, replaced by an empty object when the final object is built.
                    if (!string.IsNullOrWhiteSpace(content)) responseBody = JsonNode.Parse(content);
                }
                catch (Exception ex)
                {
                    // Parse failures are swallowed, leaving responseBody as an empty object so the
                    // transformation still proceeds.
                    _logger.Error($"Error parsing request body in GetRequestDetailJsonString");
                }
        }
        
        // Parse Cache Keys
        var cacheKeysNode = HttpRequestJsonBuilder.ParseCacheKeys(cacheKeys);



        // Final JSON: Merge all nodes
        var contextObject = new JsonObject
        {
            ["responseBody"] = responseBody ?? new JsonObject(),
            ["headers"] = JsonSerializer.SerializeToNode(headersDict) ?? new JsonObject(),
            ["cacheKeys"] = cacheKeysNode
        };
        
        return contextObject.ToJsonString();
    }
}

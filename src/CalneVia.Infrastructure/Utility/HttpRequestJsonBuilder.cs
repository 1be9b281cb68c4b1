using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;

namespace CalneVia.Infrastructure.Utility;

/// <summary>
/// Builds the request context that the JSONata expressions of a step read: path, pathParams,
/// query, headers, body, form (form requests only), cacheKeys and dependsOn.
/// </summary>
public static class HttpRequestJsonBuilder
{
    public static async Task<JsonObject> BuildFromHttpRequestAsync(HttpRequest request, string routeTemplate, string actualPath,
        Dictionary<string, object> cacheKeys, string dependencyResults)
    {
        var pathParams = new JsonObject();
        var routeValues = new RouteValueDictionary();
        // The query string is cut off first, so "/orders/7?x=1" still matches "orders/{id}". When
        // nothing matches, pathParams stays empty rather than failing.
        if (new TemplateMatcher(TemplateParser.Parse(routeTemplate), new RouteValueDictionary()).TryMatch(actualPath.Split('?')[0], routeValues))
        {
            foreach (var value in routeValues)
            {
                pathParams[value.Key] = value.Value?.ToString();
            }
        }

        var context = new JsonObject
        {
            ["path"] = actualPath,
            ["pathParams"] = pathParams,
            ["query"] = ToJson(request.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString()))),
            ["headers"] = ToJson(request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value.ToString()))),
            ["body"] = ParseBody(await HttpBodyUtils.ReadRequestBodyAsync(request.HttpContext)),
            ["cacheKeys"] = ParseCacheKeys(cacheKeys),
            ["dependsOn"] = string.IsNullOrWhiteSpace(dependencyResults) ? new JsonObject() : JsonNode.Parse(dependencyResults)
        };

        // Only form requests get a "form" key; for others the expressions see none.
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            context["form"] = ToJson(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value.ToString())));
        }

        return context;
    }

    /// <summary>
    /// Each cache key with its value as JSON.
    /// </summary>
    public static JsonObject ParseCacheKeys(Dictionary<string, object> cacheKeys)
    {
        var result = new JsonObject();
        // A null dictionary reads as empty.
        foreach (var entry in cacheKeys ?? new Dictionary<string, object>())
        {
            result[entry.Key] = JsonSerializer.SerializeToNode(entry.Value);
        }

        return result;
    }

    private static JsonNode ParseBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new JsonObject();
        }

        try
        {
            // The body "null" parses to null and is replaced by an empty object.
            return JsonNode.Parse(body) ?? new JsonObject();
        }
        catch (JsonException)
        {
            // A body that is not JSON is kept as one JSON string, e.g. name=bob becomes
            // "name=bob".
            return JsonValue.Create(body);
        }
    }

    private static JsonObject ToJson(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var result = new JsonObject();
        foreach (var pair in pairs)
        {
            result[pair.Key] = pair.Value;
        }

        return result;
    }
}

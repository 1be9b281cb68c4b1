// A user's plugin, as the tests load it into the gateway from ./plugins/SamplePlugin.dll.
using System.Text;
using System.Text.Json.Nodes;
using CalneVia.Contracts.Interfaces;
using CalneVia.Contracts.Models;

namespace SamplePlugin;

/// <summary>
/// Request: the request context's body under "fromPlugin" with the mapping text as "config".
/// Response: the backend's JSON under "wrapped".
/// </summary>
public class EnvelopeMapper : IRequestResponseMapper
{
    public Task<MappingResult> MapRequestAsync(byte[] originalRequestBody, string contentType, string mappingConfig)
    {
        var context = JsonNode.Parse(originalRequestBody)!;
        var mapped = new JsonObject { ["fromPlugin"] = context["body"]?.DeepClone(), ["config"] = mappingConfig };
        return Task.FromResult(new MappingResult { Body = Encoding.UTF8.GetBytes(mapped.ToJsonString()), ContentType = "application/json" });
    }

    public Task<MappingResult> MapResponseAsync(byte[] originalResponseBody, string contentType, string mappingConfig)
    {
        var mapped = new JsonObject { ["wrapped"] = JsonNode.Parse(originalResponseBody), ["contentType"] = contentType };
        return Task.FromResult(new MappingResult { Body = Encoding.UTF8.GetBytes(mapped.ToJsonString()), ContentType = "application/json" });
    }
}

/// <summary>
/// Response as plain text, changing its content type; picked with mapping.handler.
/// </summary>
public class TextMapper : IRequestResponseMapper
{
    public Task<MappingResult> MapRequestAsync(byte[] originalRequestBody, string contentType, string mappingConfig)
    {
        return Task.FromResult(new MappingResult { Body = originalRequestBody, ContentType = contentType });
    }

    public Task<MappingResult> MapResponseAsync(byte[] originalResponseBody, string contentType, string mappingConfig)
    {
        return Task.FromResult(new MappingResult { Body = Encoding.UTF8.GetBytes("TEXT:" + Encoding.UTF8.GetString(originalResponseBody)), ContentType = "text/plain" });
    }
}

/*
 * Holds a single outgoing request after transformation: body, headers, form fields, content type
 * (application/json by default) and cache hash key.
 */
namespace CalneVia.Infrastructure.YarpIntegration.Transformation;

public class TransformedRequestData
{
    public string? HashKey { get; set; }
    public string? Body { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new();
    public string? ContentType { get; set; } = "application/json";
    public Dictionary<string, string> FormFields { get; set; } = new();
}

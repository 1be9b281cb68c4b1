// Stand-in for the Newtonsoft.Json.Schema package (served, but AGPL or paid: not to use). It offers
// the members the gateway calls and hands the validation on to NJsonSchema.
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema;

public class JSchema
{
    internal NJsonSchema.JsonSchema Schema { get; }

    private JSchema(NJsonSchema.JsonSchema schema)
    {
        Schema = schema;
    }

    public static JSchema Parse(string json)
    {
        return new JSchema(NJsonSchema.JsonSchema.FromJsonAsync(json).GetAwaiter().GetResult());
    }
}

public class SchemaValidationEventArgs : EventArgs
{
    public string Path { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public delegate void SchemaValidationEventHandler(object sender, SchemaValidationEventArgs e);

public static class SchemaExtensions
{
    /// <summary>
    /// Calls the handler once for every schema violation found in the token.
    /// </summary>
    public static void Validate(this JToken source, JSchema schema, SchemaValidationEventHandler validationEventHandler)
    {
        foreach (var error in schema.Schema.Validate(source))
        {
            validationEventHandler(source, new SchemaValidationEventArgs { Path = error.Path ?? string.Empty, Message = error.ToString() });
        }
    }
}

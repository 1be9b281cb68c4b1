// Stand-in for the Jsonata.Net.Native package, which is not served. It evaluates JSONata with the
// npm package jsonata (1.8.x evaluates synchronously), run in the Jint JavaScript engine.
using Jint;

namespace Jsonata.Net.Native;

public class JsonataQuery
{
    // One Jint engine is not thread-safe and the gateway's steps run in parallel, so every call
    // takes the lock.
    private static readonly Lazy<Engine> SharedEngine = new(CreateEngine);
    private static readonly object EngineLock = new();
    private readonly string _expression;

    public JsonataQuery(string expression)
    {
        _expression = expression;
    }

    /// <summary>
    /// Evaluates the expression against the JSON text; returns the result as JSON text, or
    /// "undefined" when the expression matches nothing.
    /// </summary>
    public string Eval(string json)
    {
        lock (EngineLock)
        {
            return SharedEngine.Value.Invoke("evalJsonata", _expression, json).AsString();
        }
    }

    private static Engine CreateEngine()
    {
        using var stream = typeof(JsonataQuery).Assembly.GetManifestResourceStream("jsonata.min.js")!;
        using var reader = new StreamReader(stream);
        var engine = new Engine();
        engine.Execute(reader.ReadToEnd());
        engine.Execute("function evalJsonata(expression, json) {" +
                       " var result = jsonata(expression).evaluate(JSON.parse(json));" +
                       " return result === undefined ? 'undefined' : JSON.stringify(result); }");
        return engine;
    }
}

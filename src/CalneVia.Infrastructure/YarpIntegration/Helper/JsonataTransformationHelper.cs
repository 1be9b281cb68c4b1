/*
 * Evaluates JSONata expressions over JSON text with Jsonata.Net.Native.
 */
using Jsonata.Net.Native;

namespace CalneVia.Infrastructure.YarpIntegration.Helper;

public static class JsonataTransformationHelper
{
    /// <summary>
    ///     Transforms JSON input using a JSONata expression.
    /// </summary>
    public static string TransformJson(string inputJson, string jsonataExpression)
    {
        var query = new JsonataQuery(jsonataExpression);


        return query.Eval(inputJson);
    }

    public static string TransformJsonOrThrow(string context, string expression)
    {
        var result = TransformJson(context, expression);
        // Whitespace, empty and literal "undefined" output all count as no result and raise an
        // error naming the expression.
        if (string.IsNullOrWhiteSpace(result) || result == "undefined")
            throw new InvalidOperationException(
                $"JSONata expression '{expression}' evaluated to null or undefined.");

        return result;
    }
}

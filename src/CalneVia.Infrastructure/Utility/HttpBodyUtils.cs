using Microsoft.AspNetCore.Http;

namespace CalneVia.Infrastructure.Utility;

public static class HttpBodyUtils
{
    private const string RequestBodyItemKey = "CalneVia.RequestBody";

    /// <summary>
    /// Reads the request body as text and leaves the stream rewound and open. The text is kept for
    /// the request, so steps running in parallel do not read the one stream at the same time.
    /// </summary>
    public static async Task<string> ReadRequestBodyAsync(HttpContext context)
    {
        if (context.Items.TryGetValue(RequestBodyItemKey, out var cached) && cached is string text)
        {
            return text;
        }

        context.Request.EnableBuffering();
        text = await ReadAndRewindAsync(context.Request.Body);
        context.Items[RequestBodyItemKey] = text;
        return text;
    }

    /// <summary>
    /// Reads the response body written so far and leaves the stream rewound and open.
    /// </summary>
    public static Task<string> ReadResponseBodyAsync(HttpContext context)
    {
        return ReadAndRewindAsync(context.Response.Body);
    }

    private static async Task<string> ReadAndRewindAsync(Stream stream)
    {
        stream.Position = 0;
        using var reader = new StreamReader(stream, leaveOpen: true);
        var text = await reader.ReadToEndAsync();
        stream.Position = 0;
        return text;
    }
}

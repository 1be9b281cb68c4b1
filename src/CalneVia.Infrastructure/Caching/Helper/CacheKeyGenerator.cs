/*
 * Builds a deterministic cache key from a request. It hashes the upper-cased method, the URL, each
 * header's lower-cased name and value, and the body's string form with SHA-256. The result is "k_"
 * followed by 64 lowercase hex digits.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalneVia.Infrastructure.Caching.Helper;

public static class CacheKeyGenerator
{
    public static string GenerateKey(string method, string fullUrl, object requestBody, IDictionary<string, string> headers)
    {
        var sb = new StringBuilder();
        sb.Append(method.ToUpperInvariant());
        sb.Append(fullUrl);

        // Append headers
        if (headers != null)
        {
            // Headers are hashed in enumeration order, so the same headers in a different order
            // can give a different key.
            foreach (var header in headers)
            {
                sb.Append(header.Key.ToLowerInvariant());
                sb.Append(header.Value);
            }
        }

        if (requestBody != null)
            sb.Append(requestBody);

        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        var hashBuilder = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
            hashBuilder.Append(b.ToString("x2"));

        sb.Clear();
        sb.Append("k_");
        sb.Append(hashBuilder);

        return sb.ToString();
    }
}

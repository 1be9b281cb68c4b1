/*
 * Writes Debug log entries for forwarded requests and received responses. Each method builds an
 * object holding the request id, the headers with credential headers masked, and the body when its
 * media type is exactly application/json. That object is serialized, passed through
 * LoggingUtils.SanitizeForLog and logged. Response logging also replaces the response Content with
 * a copy of the text it read.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using CalneVia.Infrastructure.Utility;
using Drarano.Core.Logger;
using CalneVia.Application.Models;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.YarpIntegration.Helper
{
    public static class ProxyLoggingHelper
    {
        private static readonly ILoggerV2 _logger = new Drarano.Core.Logger.Logger(typeof(ProxyLoggingHelper));

        /// <summary>
        /// Names are compared ignoring case, so "authorization" is masked as well.
        /// </summary>
        private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie"
        };

        private static string FormatHeaderValue(string name, IEnumerable<string> values)
        {
            // A masked header's values are replaced entirely by "***"; the values of other headers
            // are joined with ", ".
            return SensitiveHeaders.Contains(name) ? "***" : string.Join(", ", values);
        }

        /// <summary>
        /// A JSON body is parsed into a JsonElement so it logs as nested JSON, and invalid JSON is
        /// logged as raw text. Types such as application/problem+json are skipped. Content headers
        /// are not part of proxyRequest.Headers, so they do not appear in the header list.
        /// </summary>
        public static async Task WriteRequestLogAsync(Forward forward, string destinationUrl, HttpRequestMessage proxyRequest, string remoteIP)
        {
            string requestBodyForLog = string.Empty;
            object requestContentLog = string.Empty;

            var contentType = proxyRequest.Content?.Headers.ContentType?.MediaType;
            if (proxyRequest.Content is not null && contentType == "application/json")
            {
                requestBodyForLog = await proxyRequest.Content.ReadAsStringAsync();
                try
                {
                    requestContentLog = JsonSerializer.Deserialize<JsonElement>(requestBodyForLog);
                }
                catch
                {
                    requestContentLog = requestBodyForLog;
                }
            }
            else
            {
                _logger.Info("proxyRequest ContentType is not application/json, skipping logging Body");
            }

            var logData = new
            {
                RequestId = forward.requestId,
                DestinationUrl = destinationUrl,
                Method = proxyRequest.Method,
                RemoteIP = remoteIP,
                UserAgent = proxyRequest.Headers.UserAgent,
                requestHeaders = string.Join("; ", proxyRequest.Headers.Select(h => h.Key + ": " + FormatHeaderValue(h.Key, h.Value))),
                QueryString = proxyRequest?.RequestUri?.Query,
                requestBody = requestContentLog
            };

            // Relaxed escaping leaves characters such as <, > and non-ASCII text unescaped; the
            // response log uses default options, which escape them.
            var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            string logString = LoggingUtils.SanitizeForLog(JsonSerializer.Serialize(logData, jsonOptions));

            _logger.Debug("Forwarding Request: " + logString);
        }

        public static async Task WriteResponseLogAsync(Forward forward, HttpResponseMessage proxyResponse)
        {
            if (proxyResponse == null)
            {
                _logger.Error("proxyResponse is null.");
                return;
            }

            string responseBodyForLog = string.Empty;
            object responseContentLog = string.Empty;

            var contentType = proxyResponse.Content?.Headers.ContentType?.MediaType;
            if (proxyResponse.Content is not null && contentType == "application/json")
            {
                responseBodyForLog = await proxyResponse.Content.ReadAsStringAsync();
                try
                {
                    responseContentLog = JsonSerializer.Deserialize<JsonElement>(responseBodyForLog);
                }
                catch
                {
                    responseContentLog = responseBodyForLog;
                }

                // Content is replaced by a UTF-8 StringContent of the same text so later consumers
                // can still read the body; only the media type is kept from the original content
                // headers.
                proxyResponse.Content = new StringContent(responseBodyForLog, System.Text.Encoding.UTF8, proxyResponse.Content.Headers.ContentType?.MediaType ?? "application/json");
            }
            else
            {
                _logger.Info("proxyResponse ContentType is not application/json, skipping logging Body");
            }

            var logData = new
            {
                RequestId = forward.requestId,
                httpStatusCode = proxyResponse.StatusCode,
                responseHeaders = string.Join("; ", proxyResponse.Headers.Select(h => h.Key + ": " + FormatHeaderValue(h.Key, h.Value))),
                responseBody = responseContentLog
            };

            string logString = LoggingUtils.SanitizeForLog(JsonSerializer.Serialize(logData));

            _logger.Debug("Received Response: " + logString);
        }
    }
}

/*
 * Applies a pre-computed transformation to an outgoing step request. It stamps correlation,
 * caller, forwarded host and scheme, and JWT-claim headers, adds the transformed headers, then
 * picks one body rewrite by the original content type. JSON bodies are replaced by the transformed
 * body. Form-urlencoded and multipart bodies are rebuilt from the transformed form fields, with
 * multipart also re-attaching the client's files. Anything else is sent unchanged. Every rewrite
 * goes through ReplaceBody, which swaps the client request stream that YARP reads when sending.
 */
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Text;
using CalneVia.Contracts.Models;
using CalneVia.Infrastructure.Utility;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
    public static class CustomRequestTransform
    {
        private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(CustomRequestTransform));


        public static async Task ApplyTransformedRequestData(HttpRequestMessage request, TransformedRequestData transformed, HttpContext stepContext)
        {
            // The type comes from the proxy content, which carries the client's content headers. A
            // request without content has a null type and falls through to the as-is branch.
            string? contentType = request.Content?.Headers?.ContentType?.MediaType;

            // TryAddWithoutValidation appends to any value already copied from the client instead
            // of replacing it; the same holds for the transformed headers below.
            request.Headers.TryAddWithoutValidation(AppConstants.CorrelationHeaderKey, ContextManager.Get<string>(AppConstants.CorrelationLoggerKey));
            request.Headers.TryAddWithoutValidation(AppConstants.InvokedByHeaderKey, AppConstants.ServiceName);

            // Add, unlike the calls above, parses the value and throws if it is rejected.
            request.Headers.Add("X-Forwarded-Host", stepContext.Request.Host.ToString());
            request.Headers.Add("X-Forwarded-Proto", stepContext.Request.Scheme);

            await JwtClaimsRequestHeaderTransform.AddJwtClaimsToRequestHeaders(stepContext, request);

            // Apply transformed headers
            foreach (var header in transformed.Headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                _logger.Info($"Header set: {header.Key}");
            }

            // Apply transformed body
            if (!string.IsNullOrWhiteSpace(transformed.Body) &&
                contentType != null && contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                // Replacing the body keeps the other content headers. The new body carries
                // transformed.ContentType, not the original media type.
                await ReplaceBody(request, stepContext, new StringContent(transformed.Body, Encoding.UTF8, transformed.ContentType));
                _logger.Info($"Transformed JSON body applied with content type {transformed.ContentType}.");
            }
            else if (contentType != null &&
                     contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) &&
                     transformed.FormFields?.Count > 0)
            {
                // The client's own form fields are dropped and only the transformed fields are
                // sent. For example, client a=1&b=2 with transformed fields {a: 9} sends a=9.
                await stepContext.Request.ReadFormAsync();

                var formData = new Dictionary<string, string>();
                foreach (var kvp in transformed.FormFields)
                {
                    formData[kvp.Key] = kvp.Value;
                }

                var formContent = new FormUrlEncodedContent(formData);
                await ReplaceBody(request, stepContext, formContent);

                _logger.Info("Transformed form-urlencoded data applied.");
            }
            else if (contentType != null &&
                    contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) &&
                    transformed.FormFields?.Count > 0)
            {
                // The parsed form is used only for its files. Text parts come from the transformed
                // fields, with null values sent as empty strings.
                var form = await stepContext.Request.ReadFormAsync();

                var multipart = new MultipartFormDataContent();

                foreach (var kvp in transformed.FormFields)
                {
                    multipart.Add(new StringContent(kvp.Value ?? string.Empty), kvp.Key); 
                }

                foreach (var file in form.Files)
                {
                    // Each file is copied into memory and rewound so the multipart content reads
                    // it from the start. Its field name, file name and media type are kept.
                    var fileStream = new MemoryStream();
                    await file.CopyToAsync(fileStream);
                    fileStream.Position = 0;

                    var streamContent = new StreamContent(fileStream);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);

                    multipart.Add(streamContent, file.Name, file.FileName);
                }

                await ReplaceBody(request, stepContext, multipart);
                _logger.Info("Transformed multipart/form-data applied (including files).");
            }

            else
            {
                _logger.Info($"Request body proxied as-is since content type is {contentType ?? "unknown"}.");
            }
        }

        /// <summary>
        /// YARP does not let a transform replace the outgoing content, but reads the step request's
        /// body only when it sends it: the new body goes there, with its length and type.
        /// </summary>
        private static async Task ReplaceBody(HttpRequestMessage request, HttpContext stepContext, HttpContent content)
        {
            // Serializing the content yields its exact byte count, which becomes ContentLength so
            // the header matches the new stream.
            var bytes = await content.ReadAsByteArrayAsync();
            stepContext.Request.Body = new MemoryStream(bytes);
            // Content is non-null here, because every caller reaches this only after a content
            // type was read from it.
            request.Content!.Headers.ContentLength = bytes.Length;
            // For multipart this carries the generated boundary, which must match the serialized
            // bytes.
            request.Content.Headers.ContentType = content.Headers.ContentType;
        }
    }
}

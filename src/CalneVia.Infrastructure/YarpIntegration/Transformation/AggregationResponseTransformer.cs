/*
 * Shapes the final reply of an aggregated route from the route's mapping. One method turns a
 * transformation context into response headers, and the other serializes the collected step
 * results and can reshape them. Both run the route's JSONata expressions through
 * JsonataTransformationHelper.TransformJsonOrThrow, so expression failures reach the caller.
 * Header application tolerates a single header that cannot be set, but logs and rethrows any other
 * failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
    public static class AggregationResponseTransformer
    {
        private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(AggregationResponseTransformer));


        /// <summary>
        /// Evaluates mapping.responseHeader against the context JSON and writes each non-empty pair
        /// onto the outgoing response, overwriting a header of the same name. Returns without
        /// change when there is no mapping or expression, or when the result is empty, JSON null or
        /// an empty object.
        /// </summary>
        public static async Task PrepareFinalResponseHeader(
                    Route routeConfig, Microsoft.AspNetCore.Http.HttpContext context,
                    string responseTransformationContext)
        {
            try
            {
                var mapping = routeConfig?.mapping;
                if (mapping == null || string.IsNullOrEmpty(mapping.responseHeader))
                    return;

                // Transform using responseHeader JSONata expression
                var json = JsonataTransformationHelper.TransformJsonOrThrow(responseTransformationContext, mapping.responseHeader);

                if (string.IsNullOrEmpty(json))
                    return;

                // Deserialize into header key/value dictionary
                var headers = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (headers == null || headers.Count == 0)
                    return;

                foreach (var kvp in headers)
                {
                    // Pairs with an empty name or value are skipped rather than written as empty
                    // headers.
                    if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(kvp.Value))
                    {
                        // A header that cannot be set only logs a warning, and the loop continues
                        // with the remaining pairs.
                        try
                        {
                            context.Response.Headers[kvp.Key] = kvp.Value;
                            _logger.Info($"[FinalResponseHeader] Applied: {kvp.Key} = {kvp.Value}");
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn($"[FinalResponseHeader] Failed to apply header '{kvp.Key}': {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while applying final response header transformation.", ex);
                // Rethrows after logging, so a failing expression or malformed JSON aborts the
                // caller's response building.
                throw;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Serializes a copy in which each step result keeps only its status code and result, so a
        /// step's content type never appears and null members are omitted. When the mapping has a
        /// response expression, the JSONata output replaces that JSON.
        /// </summary>
        public static string BuildFinalResponseJson(AggregatedResponse aggregated, Route routeconfig)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new AggregatedResponse
            {
                Message = aggregated.Message,
                // Remove ContentType from each result before serializing
                Results = aggregated.Results.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new StepResult
                    {
                        StatusCode = kvp.Value.StatusCode,
                        Result = kvp.Value.Result
                    })
            }, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            // Apply JSONata transformation with error propagation
            if (routeconfig.mapping != null && !string.IsNullOrEmpty(routeconfig.mapping.response))
            {
                json = JsonataTransformationHelper.TransformJsonOrThrow(System.Text.Json.Nodes.JsonNode.Parse(json)?.ToJsonString(), routeconfig.mapping.response);
            }

            return json;
        }
    }
}

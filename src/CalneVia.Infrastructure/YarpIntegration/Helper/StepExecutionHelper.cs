/*
 * Supports a multi-step request pipeline in four ways: it merges the bodies of a step's
 * dependencies into one JSON object, decides from a JSONata condition and dependency outcomes
 * whether a step runs, derives a step's status code (optionally remapped from its response body),
 * and summarizes all step outcomes in one line. Dependency bodies come from two sources. Cached
 * data is reached through a request id to hash key lookup and then the cache dictionary. Otherwise
 * they come from the results dictionary keyed by request id. A step counts as successful when its
 * status code is in the 2xx range. The only shared state is a static logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.AspNetCore.Http;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Utility;
using Yarp.ReverseProxy.Forwarder;

namespace CalneVia.Infrastructure.YarpIntegration.Helper
{
    public static class StepExecutionHelper
    {
        private static readonly Drarano.Core.Interfaces.ILogger _logger = new Drarano.Core.Logger.Logger(typeof(StepExecutionHelper));

        /// <summary>
        /// Prepares the dependency data for a given step based on cached data or previously executed steps.
        /// </summary>
        /// <param name="forward">The current forward step being executed.</param>
        /// <param name="results">The results of previously executed steps.</param>
        /// <param name="availableCacheKeys">The cached data keyed by hash key.</param>
        /// <param name="requestIdToHashKey">The lookup from request id to cache hash key.</param>
        /// <returns>A JSON string with dependency IDs mapped to their corresponding response bodies.</returns>
        public static string PrepareDependencies(Forward forward, Dictionary<string, StepResult> results, Dictionary<string, object> availableCacheKeys,
                                                                Dictionary<string, string> requestIdToHashKey)
        {

            // Keys are dependency request ids. Values are their bodies. When there are no
            // dependencies, or none are found in either source, the method returns "{}".
            JsonObject mergedJson = new JsonObject();

            // A null dependsOn makes Count null, so the comparison is false and the loop is
            // skipped.
            if (forward.dependsOn?.Count > 0)
            {
                foreach (var requestIdForDepends in forward.dependsOn)
                {
                    string? cachedHashKey = null;

                    // Try to get the hash key for the requestId
                    bool hasRequestIdInCacheKey = requestIdToHashKey.TryGetValue(requestIdForDepends, out cachedHashKey);

                    // Try to get cached data if hash key exists
                    bool hasDataInCache = hasRequestIdInCacheKey &&
                        availableCacheKeys.TryGetValue(cachedHashKey!, out var cachedData);

                    // Both helpers walk the whole dependsOn list rather than just this id,
                    // assigning entries by key. Calling them again for a later dependency sets the
                    // same keys again instead of adding duplicates.
                    if (hasDataInCache)
                    {
                        // Prefer cached data
                        AddDependenciesFromCacheKeys(forward, availableCacheKeys, requestIdToHashKey, mergedJson);
                    }
                    else
                    {
                        // Fallback to step results if no cache
                        bool hasStepResult = results.TryGetValue(requestIdForDepends, out var stepResult);

                        // The step-result fallback only runs when the entry exists and carries a
                        // non-null Result. A dependency missing from both sources is silently left
                        // out of the merged object.
                        if (hasStepResult && stepResult?.Result != null)
                        {
                            AddDependenciesFromStepResults(forward, results, mergedJson);
                        }
                    }
                }

            }

            return mergedJson.ToJsonString();
        }


        private static void AddDependenciesFromCacheKeys(
            Forward forward,
            Dictionary<string, object> availableCacheKeys,
            Dictionary<string, string> requestIdToHashKey,  // needed for reverse lookup
            JsonObject mergedJson)
        {
            foreach (var requestIdForDepends in forward.dependsOn!)
            {
                string? cachedHashKey = null;
                object? cachedData = null;

                // Find hash key for this requestId
                bool hasRequestIdInCacheKey = requestIdToHashKey.TryGetValue(requestIdForDepends, out cachedHashKey);

                // Check if the hash key exists and has cached data
                bool hasDataInCache = hasRequestIdInCacheKey &&
                    availableCacheKeys.TryGetValue(cachedHashKey!, out cachedData);

                if (hasDataInCache)
                {
                    try
                    {
                        // Serializing and reparsing turns an arbitrary cached object into a
                        // JsonNode tree that can be stored in mergedJson. A failure is logged and
                        // rethrown, so PrepareDependencies fails as a whole.
                        var cachedJson = JsonSerializer.Serialize(cachedData);
                        mergedJson[requestIdForDepends] = JsonNode.Parse(cachedJson);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error parsing cachedData for dependency '{requestIdForDepends}' with hashKey '{cachedHashKey}'{ex}");
                        throw;
                    }
                }
            }
        }

        private static void AddDependenciesFromStepResults(Forward forward, Dictionary<string, StepResult> results, JsonObject mergedJson)
        {
            foreach (var depId in forward.dependsOn!)
            {
                if (results.TryGetValue(depId, out var stepResult))
                {
                    if (stepResult?.Result != null)
                    {
                        try
                        {
                            // Round-tripping through a string yields a fresh node. Inserting the
                            // stored node directly would fail, because a JsonNode that already has
                            // a parent cannot be added to another object.
                            var resultJson = stepResult.Result.ToJsonString();
                            mergedJson[depId] = JsonNode.Parse(resultJson);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error parsing StepResult for dependency '{depId}'{ex}");
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty or null expression counts as satisfied. Any exception from the transform is
        /// logged and replaced with an ArgumentException, so callers lose the original exception
        /// type.
        /// </summary>
        public static bool ValidateRequestCondition(string RequestConditionExpression, string requestTransformContext, KeyValuePair<string, Forward> forward)
        {
            try
            {


                if (string.IsNullOrEmpty(RequestConditionExpression))
                {
                    _logger.Warn($"No Condition Mentioned for step {forward.Value.requestId}. Continuing Execution.");
                    return true;
                }



                var result = JsonataTransformationHelper.TransformJson(requestTransformContext, RequestConditionExpression);
                _logger.Info($"Validation Completed for step {forward.Value.requestId}");
                // The comparison is an exact, case-sensitive string match. Any other output, such
                // as "false", an empty string or "True", means the condition is not met.
                return result == "true";
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while validating Condition{ex}");
                throw new ArgumentException("Invalid Condition mentioned in forward");
            }
        }

        /// <summary>
        /// Checks run in a fixed order. The condition is evaluated first, so an invalid condition
        /// throws before dependencies are inspected. Each listed dependency must have a result with
        /// status 200–299: for example, 204 passes, while 300, 500 or a missing entry causes a
        /// skip.
        /// </summary>
        public static bool ShouldExecuteStep(
                                                Forward forward,
                                                string requestTransformContext,
                                                Dictionary<string, StepResult> results)
        {
            var isConditionValidated = ValidateRequestCondition(forward.condition, requestTransformContext, new KeyValuePair<string, Forward>(forward.requestId, forward));
            if (isConditionValidated == false)
            {
                _logger.Warn($"Condition not satisfied for step '{forward.requestId}'. Skipping execution.");
                return false;
            }


            if (forward.dependsOn != null &&
                        forward.dependsOn.Any(depId => !results.ContainsKey(depId) ||
                                                              results[depId].StatusCode < 200 ||
                                                              results[depId].StatusCode >= 300))
            {
                _logger.Warn($"Skipping step '{forward.requestId}' because one or more dependencies failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the status code as a string, starting from the HttpContext response code.
        /// Reading the body, evaluating the mapping or parsing its output can each fail, and each
        /// failure falls back to that base code instead of throwing.
        /// </summary>
        public static string GetStepResponseCode(HttpContext stepContext, Forward forward)
        {
            // Base status code from response
            var baseResponseCode = stepContext.Response.StatusCode;

            // Read full response body
            string body;
            try
            {
                // The asynchronous body read is blocked on synchronously, because this method
                // itself is synchronous.
                body = HttpBodyUtils.ReadResponseBodyAsync(stepContext).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to read response body for {forward.requestId}: {ex.Message}");
                return baseResponseCode.ToString();
            }

            // Skip mapping if mapping is empty or body is empty
            if (string.IsNullOrWhiteSpace(forward.mapping?.responseCode) || string.IsNullOrEmpty(body))
            {
                _logger.Info($"{forward.requestId} returned status code {baseResponseCode} Description: {forward.description}");
                return baseResponseCode.ToString();
            }

            // Evaluate JSONata mapping
            try
            {
                // Parsing and re-serializing normalizes the body text. A body that is not valid
                // JSON throws here and lands in the catch below, which returns the base code.
                var jsonNode = JsonNode.Parse(body)?.ToJsonString(); // Serialize safely
                var transformed = JsonataTransformationHelper.TransformJsonOrThrow(jsonNode, forward.mapping.responseCode);

                // The mapped value is accepted only if it parses as an integer from 100 to 599.
                // For example, "404" gives "404", while "700" or "abc" returns the base code.
                if (int.TryParse(transformed, out var parsedMappedCode) &&
                    parsedMappedCode >= 100 && parsedMappedCode <= 599)
                {
                    _logger.Info($"{forward.requestId} mapped status code using JSONata: {parsedMappedCode}");
                    return parsedMappedCode.ToString();
                }
                else
                {
                    _logger.Warn($"{forward.requestId} returned invalid mapped code: '{transformed}', falling back to {baseResponseCode}");
                    return baseResponseCode.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to evaluate responseCode mapping for {forward.requestId}: {ex.Message}, falling back to {baseResponseCode}");
                return baseResponseCode.ToString();
            }
        }
        /// <summary>
        /// Produces one comma-joined line with one "name is Success/Failed" entry per result, for
        /// example "Fetch user is Success,order-2 is Failed". It uses the same 2xx rule as
        /// ShouldExecuteStep.
        /// </summary>
        public static string BuildStepStatusMessage(
                                                       Dictionary<string, StepResult> results,
                                                       List<Dictionary<string, Forward>> forwards)
        {
            var lines = new List<string>();

            // Build lookup: requestId → description
            var requestIdToDescription = new Dictionary<string, string>();
            foreach (var forwardDict in forwards)
            {
                // Each dictionary in the list can hold several forwards, so all of them are
                // flattened into one lookup.
                foreach (var forward in forwardDict.Select(forwardEntry => forwardEntry.Value))
                {
                    var reqId = forward.requestId;
                    var desc = forward.description;
                    // Entries with a blank id or description are skipped. When the same requestId
                    // appears in more than one forward, the later description replaces the earlier
                    // one.
                    if (!string.IsNullOrWhiteSpace(reqId) && !string.IsNullOrWhiteSpace(desc))
                    {
                        requestIdToDescription[reqId] = desc;
                    }
                }
            }

            foreach (var kvp in results)
            {
                var requestId = kvp.Key;

                // Use description if available, else fallback to requestId
                var displayName = requestIdToDescription.TryGetValue(requestId, out var label) ? label : requestId;

                var status = kvp.Value.StatusCode >= 200 && kvp.Value.StatusCode < 300
                    ? "Success"
                    : "Failed";

                lines.Add($"{displayName} is {status}");
            }

            return string.Join(",", lines);
        }


    }


}

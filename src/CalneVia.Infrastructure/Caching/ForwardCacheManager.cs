/*
 * Writes values taken from a forward step's response into a dictionary held in the cache service,
 * and later serves that step from the cache. SetForwardCacheWithHash runs each configured cache
 * entry through ProcessCacheEntry, which evaluates the entry's valuePath and expiry against the
 * response with the transformation helper. It merges the results into the dictionary already
 * stored under the key and saves it with the shortest TTL found. TryHandleCacheForForwardStep
 * reads that dictionary back under its hashKey and requires every configured key to be present. It
 * then records a synthetic 200 result for the step, built by the step's response mapping. Errors
 * in either path are caught, logged and turned into a false return.
 */
namespace CalneVia.Infrastructure.Caching;

using Drarano.Core.Interfaces;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using Drarano.Core.Logger;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.YarpIntegration.Helper;

public static class ForwardCacheManager
{
    private static readonly ILogger _logger = new Logger(typeof(ForwardCacheManager));
    public static async Task<bool> SetForwardCacheWithHash(
    ICacheService cacheService,
    string responseContext,
    Forward forwardConfig,
    string cacheKey)
    {
        try
        {
            var cacheEntries = forwardConfig.cache;

            if (string.IsNullOrEmpty(responseContext) || cacheEntries == null)
            {
                return false;
            }

            // Fields stored earlier under cacheKey are kept, and a new value replaces the old one
            // only for its own key.
            var hashEntry = await cacheService.GetAsync<Dictionary<string, object>>(cacheKey)
                            ?? new Dictionary<string, object>();

            // Holds the minimum over the entries' TTLs. For example, entries resolving to 300 and
            // 60 seconds save the whole dictionary for 60 seconds, and fields kept from earlier
            // writes get that TTL too.
            int? cacheExpirySeconds = null;
            bool hasValidEntry = false;


            foreach (var cacheEntry in cacheEntries)
            {
                var (cacheValue, ttl) = ProcessCacheEntry(responseContext, forwardConfig, cacheEntry);
                // A null value means ProcessCacheEntry skipped the entry, so any field already
                // stored for that key stays unchanged.
                if (cacheValue != null)
                {
                    hashEntry[cacheEntry.key] = cacheValue;
                    hasValidEntry = true;

                    if (ttl.HasValue)
                    {
                        cacheExpirySeconds = cacheExpirySeconds.HasValue
                            ? Math.Min(cacheExpirySeconds.Value, ttl.Value)
                            : ttl;
                    }
                }
            }

            // A TTL of 0, from an expiresAt already past, blocks the write even when values were
            // found.
            if (hasValidEntry && hashEntry.Count > 0 && cacheExpirySeconds is > 0)
            {
                await cacheService.SetAsync(cacheKey, hashEntry, cacheExpirySeconds.Value);
                _logger.Info($"Added cache for requestId {forwardConfig.requestId} with Key: {cacheKey} and TTL:{cacheExpirySeconds} Seconds");
                return true;
            }

            _logger.Warn($"No cache entries added for key {cacheKey} (step: {forwardConfig.requestId})");
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error while adding cache: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns (null, null) in several cases: the value is null or the literal text undefined, no
    /// expiry is configured, or evaluation or TTL parsing throws. expiresIn takes precedence over
    /// expiresAt.
    /// </summary>
    private static (object? value, int? ttlSeconds) ProcessCacheEntry(
        string responseContext,
        Forward forwardConfig,
        Cache cacheEntry)
    {
        try
        {
            var rawCacheValue = JsonataTransformationHelper.TransformJson(responseContext, cacheEntry.valuePath);
            var cacheValue = ParseCacheValue(rawCacheValue);

            if (cacheValue == null || cacheValue.ToString() == "undefined")
            {
                _logger.Error($"Skipping cache entry: invalid value for key '{cacheEntry.key}' for step: {forwardConfig.requestId}");
                return (null, null);
            }

            int ttl;

            if (!string.IsNullOrWhiteSpace(cacheEntry.expiresIn))
            {
                // Quotes are trimmed so a string result such as "120" parses as the integer 120.
                var rawValue = JsonataTransformationHelper.TransformJson(responseContext, cacheEntry.expiresIn).Trim('"');
                ttl = Caching.Helper.TtlResolver.FromExpiresIn(rawValue);
            }
            else if (!string.IsNullOrWhiteSpace(cacheEntry.expiresAt))
            {
                // Only an expiresAt starting with "$." is evaluated against the response. Any
                // other value is read as a literal timestamp.
                var expiryRaw = cacheEntry.expiresAt.TrimStart().StartsWith("$.")
                    ? JsonataTransformationHelper.TransformJson(responseContext, cacheEntry.expiresAt).Trim('"')
                    : cacheEntry.expiresAt.Trim('"');

                ttl = Caching.Helper.TtlResolver.FromExpiresAt(expiryRaw);
            }
            else
            {
                _logger.Error($"No expiration info found for cache key: {cacheEntry.key} for step: {forwardConfig.requestId}");
                return (null, null);
            }
            _logger.Info($"Cache key: {cacheEntry.key} with TTL: {ttl} seconds for step: {forwardConfig.requestId} processed");
            return (cacheValue, ttl);
        }
        catch (Exception ex)
        {
            _logger.Error($"Error processing cache entry for key: {cacheEntry.key} for step: {forwardConfig.requestId}. Error: {ex.Message}", ex);
            return (null, null); 
        }
    }

    /// <summary>
    /// Valid JSON such as {"a":1} is returned as a deserialized JsonElement. Other text such as abc
    /// is returned with surrounding quotes trimmed, and null input yields null through the catch.
    /// </summary>
    private static object? ParseCacheValue(string rawCacheValue)
    {
        try
        {
            var jsonValue = System.Text.Json.Nodes.JsonNode.Parse(rawCacheValue);
            return System.Text.Json.JsonSerializer.Deserialize<object>(jsonValue);
        }
        catch
        {
            return rawCacheValue?.Trim('"');
        }
    }

    /// <summary>
    /// Returns false and leaves results untouched in these cases: no entries are configured,
    /// nothing is stored under hashKey, or any configured key is absent or null. A partial hit
    /// therefore counts as a miss.
    /// </summary>
    public static async Task<bool> TryHandleCacheForForwardStep(
    Forward forward,
    Dictionary<string, StepResult?> results, string hashKey, ICacheService cacheService)
    {
        try
        {
            var cacheEntries = forward.cache;
            if (cacheEntries == null || cacheEntries.Count == 0)
                return false;

            var hashEntry = await cacheService.GetAsync<Dictionary<string, object>>(hashKey);

            if (hashEntry == null)
            {
                return false;
            }
            var cachedValues = new Dictionary<string, object>();

            foreach (var cacheEntry in cacheEntries)
            {
                if (!hashEntry.TryGetValue(cacheEntry.key, out var value) || value == null)
                {
                    return false;
                }
                cachedValues[cacheEntry.key] = value;
            }

            // The mapping sees every key-value pair held by the cache service under cacheKeys, not
            // only this step's dictionary.
            var cacheKeys = Utility.HttpRequestJsonBuilder.ParseCacheKeys(cacheService.GetAllKeyValuePairs());
            var contextData = new System.Text.Json.Nodes.JsonObject
            {
                ["cacheKeys"] = cacheKeys
            };

            string? transformedResponse = null;
            var responseMapping = forward.mapping?.response;

            if (!string.IsNullOrWhiteSpace(responseMapping))
            {
                // Every occurrence of the step's requestId as a whole name is replaced with
                // hashKey. Expressions naming the step then address this cache entry inside
                // cacheKeys.
                var replacedResponseMapping = Regex.Replace(responseMapping, $@"(?<!\w){Regex.Escape(forward.requestId)}(?!\w)", hashKey);
                transformedResponse = JsonataTransformationHelper.TransformJsonOrThrow(
                    System.Text.Json.JsonSerializer.Serialize(contextData),
                    replacedResponseMapping);
            }

            // Result is null when there is no response mapping or it yields nothing. Steps run in
            // parallel share results, so the write is locked.
            lock (results)
                results[forward.requestId] = new StepResult
                {
                    StatusCode = 200,
                    Result = string.IsNullOrWhiteSpace(transformedResponse)
                        ? null
                        : System.Text.Json.Nodes.JsonNode.Parse(transformedResponse)
                };

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error handling hash cache for step '{forward.requestId}'", ex);
            return false;
        }
    }


}

using System.Collections.Concurrent;
using CalneVia.Application.Interfaces;
using Microsoft.Extensions.Caching.Memory;

namespace CalneVia.Infrastructure.Services;

/// <summary>
/// ICacheService over IMemoryCache; expiry is in seconds. The keys are tracked so that the live
/// entries can be listed.
/// </summary>
public class IMemoryCacheService : ICacheService
{
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Only the keys matter; the byte is a placeholder value.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _keys = new();

    public IMemoryCacheService(IMemoryCache cache)
    {
        _cache = cache;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        // A value stored under another type reads as default.
        return Task.FromResult(_cache.TryGetValue(key, out var value) && value is T typed ? typed : default);
    }

    public Task SetAsync<T>(string key, T value, int? expiry = null)
    {
        var options = new MemoryCacheEntryOptions();
        if (expiry.HasValue)
        {
            // The expiry must be above zero; IMemoryCache throws on a relative expiration of zero
            // or less.
            options.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(expiry.Value);
        }

        options.RegisterPostEvictionCallback((evictedKey, _, reason, _) =>
        {
            // Setting an existing key evicts the old entry as Replaced. Removing its key then
            // would drop the key of the new live entry.
            if (reason != EvictionReason.Replaced)
            {
                _keys.TryRemove((string)evictedKey, out _);
            }
        });
        _cache.Set(key, value, options);
        _keys[key] = 0;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key)
    {
        _cache.Remove(key);
        _keys.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public IEnumerable<string> GetAllKeys()
    {
        return GetAllKeyValuePairs().Keys;
    }

    public Dictionary<string, object> GetAllKeyValuePairs()
    {
        var pairs = new Dictionary<string, object>();
        foreach (var key in _keys.Keys)
        {
            // Keys of expired entries that are not yet evicted are skipped here, as are null
            // values.
            if (_cache.TryGetValue(key, out var value) && value != null)
            {
                pairs[key] = value;
            }
        }

        return pairs;
    }
}

// Stand-in for nopCommerce: Nop.Core.Caching.MemoryCacheManager, an in-process cache with expiry and prefix removal.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public partial class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc, List<string> Prefixes)> _items = new();

    protected virtual CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters) =>
        cacheKey.Create(parameter => parameter ?? "null", cacheKeyParameters);

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = PrepareKey(cacheKey, cacheKeyParameters);
        // The cache time is fixed at 60 minutes in this stub, unlike nopCommerce, which takes the
        // default cache time from the app settings.
        key.CacheTime = 60;
        return key;
    }

    protected virtual bool TryGet<T>(CacheKey key, out T value)
    {
        value = default;
        if (!_items.TryGetValue(key.Key, out var item))
            return false;
        if (item.ExpiresOnUtc <= DateTime.UtcNow)
        {
            _items.TryRemove(key.Key, out _);
            return false;
        }

        value = (T)item.Value;
        return true;
    }

    public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (TryGet<T>(key, out var value))
            return value;

        value = await acquire();
        if (value != null)
            await SetAsync(key, value);

        return value;
    }

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
        Task.FromResult(TryGet<T>(key, out var value) ? value : defaultValue);

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        if (key.CacheTime > 0 && data != null)
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes.ToList());

        return Task.CompletedTask;
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _items.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix)
    {
        foreach (var item in _items.Where(item => item.Key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)
                     || item.Value.Prefixes.Any(itemPrefix => itemPrefix.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))))
            _items.TryRemove(item.Key, out _);

        return Task.CompletedTask;
    }

    public virtual Task ClearAsync()
    {
        _items.Clear();
        return Task.CompletedTask;
    }
}

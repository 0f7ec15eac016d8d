// Stand-in for nopCommerce: Nop.Core.Caching (CacheKey, ICacheKeyService, IStaticCacheManager).
namespace Nop.Core.Caching;

public partial class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>Cache time in minutes</summary>
    public int CacheTime { get; set; } = 60;

    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        // The copy keeps this key's cache time, which defaults to a fixed 60 minutes in this stub,
        // whereas nopCommerce takes that default from its cache configuration (DefaultCacheTime).
        var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
        if (!keyObjects.Any())
            return cacheKey;

        var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
        cacheKey.Key = string.Format(cacheKey.Key, parameters);
        for (var i = 0; i < cacheKey.Prefixes.Count; i++)
            cacheKey.Prefixes[i] = string.Format(cacheKey.Prefixes[i], parameters);

        return cacheKey;
    }
}

public partial interface ICacheKeyService
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}

public partial interface IStaticCacheManager : ICacheKeyService
{
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
    Task SetAsync<T>(CacheKey key, T data);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task RemoveByPrefixAsync(string prefix);
    Task ClearAsync();
}

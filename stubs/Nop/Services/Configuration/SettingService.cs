// Stand-in for nopCommerce: Nop.Services.Configuration.SettingService, settings as Setting rows "{Class}.{Property}" per store.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>
/// Names are stored lower-cased; a store's value falls back to the shared (store 0) value when loading.
/// Values are converted by TypeConverter with the invariant culture; List&lt;string&gt; is comma separated.
/// </summary>
public partial class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    protected virtual async Task<IDictionary<string, IList<Setting>>> GetAllSettingsDictionaryAsync() =>
        await _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, async () =>
            (IDictionary<string, IList<Setting>>)(await GetAllSettingsAsync())
                .GroupBy(setting => setting.Name.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => (IList<Setting>)group.ToList()));

    protected static bool CanConvert(Type type) =>
        type == typeof(List<string>) || TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string));

    protected static string ToInvariantString(object value) => value switch
    {
        null => string.Empty,
        List<string> list => string.Join(",", list),
        _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
    };

    protected static bool TryConvert(Type type, string value, out object result)
    {
        result = null;
        if (type == typeof(List<string>))
        {
            // A missing value (null) gives an empty list and true here, so LoadSettingAsync
            // replaces a List<string> property's default with an empty list; nopCommerce's
            // LoadSettingAsync skips any property that has no stored setting and leaves its
            // default.
            result = (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            return true;
        }

        var converter = TypeDescriptor.GetConverter(type);
        if (value == null || !converter.CanConvertFrom(typeof(string)) || !converter.IsValid(value))
            return false;

        result = converter.ConvertFromInvariantString(value);
        return true;
    }

    protected static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        keySelector.Body is MemberExpression { Member: PropertyInfo property }
            ? property
            : throw new ArgumentException($"Expression '{keySelector}' refers to a field or method, not a property.");

    protected static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        $"{typeof(T).Name}.{GetProperty(keySelector).Name}";

    #endregion

    #region Methods

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    protected virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId)
    {
        var settings = Activator.CreateInstance(type);
        foreach (var property in type.GetProperties())
        {
            if (!property.CanRead || !property.CanWrite || !CanConvert(property.PropertyType))
                continue;

            var value = await GetSettingByKeyAsync<string>($"{type.Name}.{property.Name}", null, storeId, true);
            if (TryConvert(property.PropertyType, value, out var propertyValue))
                property.SetValue(settings, propertyValue);
        }

        return (ISettings)settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in typeof(T).GetProperties())
        {
            if (!property.CanRead || !property.CanWrite || !CanConvert(property.PropertyType))
                continue;

            await SetSettingAsync($"{typeof(T).Name}.{property.Name}", property.GetValue(settings), storeId, false);
        }

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new() =>
        await SetSettingAsync(GetSettingKey(keySelector), GetProperty(keySelector).GetValue(settings), storeId, clearCache);

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new() =>
        await GetSettingByKeyAsync<string>(GetSettingKey(keySelector), null, storeId) != null;

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = typeof(T).GetProperties().Select(property => $"{typeof(T).Name}.{property.Name}").ToList();
        var settingsToDelete = (await GetAllSettingsAsync())
            .Where(setting => keys.Any(key => key.Equals(setting.Name, StringComparison.InvariantCultureIgnoreCase)))
            .ToList();

        await DeleteSettingsAsync(settingsToDelete);
    }

    public virtual async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        if (await GetSettingAsync(GetSettingKey(keySelector), storeId) is { } setting)
            await DeleteSettingAsync(setting);
    }

    public virtual async Task DeleteSettingAsync(Setting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);

        await _settingRepository.DeleteAsync(setting, false);
        await ClearCacheAsync();
    }

    public virtual async Task DeleteSettingsAsync(IList<Setting> settings)
    {
        await _settingRepository.DeleteAsync(settings, false);
        await ClearCacheAsync();
    }

    public virtual async Task<IList<Setting>> GetAllSettingsAsync() =>
        await _settingRepository.GetAllAsync(query => query.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId));

    public virtual async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        key = key.Trim().ToLowerInvariant();
        var settings = await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name.ToLower() == key
            && (setting.StoreId == storeId || (loadSharedValueIfNotFound && setting.StoreId == 0))));

        return settings.OrderByDescending(setting => setting.StoreId == storeId).FirstOrDefault();
    }

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        var settings = await GetAllSettingsDictionaryAsync();
        if (!settings.TryGetValue(key.Trim().ToLowerInvariant(), out var settingsByKey))
            return defaultValue;

        var setting = settingsByKey.FirstOrDefault(setting => setting.StoreId == storeId)
            ?? (storeId > 0 && loadSharedValueIfNotFound ? settingsByKey.FirstOrDefault(setting => setting.StoreId == 0) : null);

        return setting != null && TryConvert(typeof(T), setting.Value, out var value) ? (T)value : defaultValue;
    }

    public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
    {
        ArgumentNullException.ThrowIfNull(key);

        var setting = await GetSettingAsync(key, storeId);
        if (setting != null)
        {
            setting.Value = ToInvariantString(value);
            await _settingRepository.UpdateAsync(setting, false);
        }
        else
            await _settingRepository.InsertAsync(new Setting { Name = key.Trim().ToLowerInvariant(), Value = ToInvariantString(value), StoreId = storeId }, false);

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task ClearCacheAsync() =>
        await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsPrefix);

    #endregion
}

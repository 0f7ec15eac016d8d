/*
 * Keeps named string values per store in the BexioState table and converts them to and from typed
 * values. Each public call normalizes the name first. Reads check the memory dictionary, then the
 * table, then a setting of the same name, which is copied into the table the first time it is
 * found. Writes store an invariant string and cache the stored result. Deleting writes a null
 * value and does not remove the row.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;
using System.ComponentModel;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the service to manage Bexio accounting state records
/// </summary>
public class BexioStateService : IBexioStateService
{
    #region Fields

    private readonly IRepository<BexioState> _stateRepository;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Per-instance cache keyed by normalized name and store id. It also holds null for names found
    /// nowhere, so a missing value is looked up only once per instance.
    /// </summary>
    private readonly Dictionary<(string Name, int StoreId), string> _memoryCache = [];

    #endregion

    #region Ctor

    public BexioStateService(
        IRepository<BexioState> stateRepository,
        ISettingService settingService)
    {
        _stateRepository = stateRepository;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Trimming and lower-casing make " Last_Sync " and "last_sync" share one key. The length limit
    /// is checked after trimming.
    /// </summary>
    protected static string NormalizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentNullException(nameof(name));

        name = name.Trim().ToLowerInvariant();

        if (name.Length > BexioAccountingDefaults.MaxStateNameLength)
            throw new ArgumentException($"The name should not exceed {BexioAccountingDefaults.MaxStateNameLength} characters.", nameof(name));

        return name;
    }

    protected virtual async Task<BexioState> GetRecordAsync(string name, int storeId)
    {
        return await _stateRepository.Table
            .FirstOrDefaultAsync(s => s.Name == name && s.StoreId == storeId);
    }

    /// <summary>
    /// Upserts the record and returns the value that ends up stored. With keepExisting, an existing
    /// record wins unchanged. Otherwise the record is updated only when the value differs
    /// ordinally.
    /// </summary>
    protected virtual async Task<string> SaveRecordAsync(string name, int storeId, string value, bool keepExisting)
    {
        var record = await GetRecordAsync(name, storeId);
        if (record == null)
        {
            record = new BexioState
            {
                Name = name,
                StoreId = storeId,
                Value = value,
                UpdatedOnUtc = DateTime.UtcNow
            };

            try
            {
                await _stateRepository.InsertAsync(record, false);

                return value;
            }
            catch (Exception ex)
            {
                // The insert can fail because another caller created the same name and store
                // first. In that case the record is reread and treated as existing below; if it is
                // still missing, the failure is wrapped and rethrown.
                record = await GetRecordAsync(name, storeId) ??
                    throw new NopException($"Opening state '{name}' could not be persisted for store '{storeId}'.", ex);
            }
        }

        if (keepExisting || string.Equals(record.Value, value, StringComparison.Ordinal))
            return record.Value;

        record.Value = value;
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _stateRepository.UpdateAsync(record, false);

        return value;
    }

    protected virtual async Task<string> GetOwnValueAsync(string name, int storeId)
    {
        if (_memoryCache.TryGetValue((name, storeId), out var cached))
            return cached;

        var record = await GetRecordAsync(name, storeId);
        // A setting is copied with keepExisting set, so a record created meanwhile keeps its
        // value. A null setting value is stored as an empty string.
        var value = record != null
            ? record.Value
            : await _settingService.GetSettingAsync(name, storeId) is { } setting
                ? await SaveRecordAsync(name, storeId, setting.Value ?? string.Empty, true)
                : null;

        _memoryCache[(name, storeId)] = value;

        return value;
    }

    protected static T ConvertValue<T>(string value, T defaultValue)
    {
        if (value == null)
            return defaultValue;

        var typeConverter = TypeDescriptor.GetConverter(typeof(T));
        // Values the converter rejects, such as "abc" for int, yield the default instead of
        // throwing.
        if (!typeConverter.CanConvertFrom(typeof(string)) || !typeConverter.IsValid(value))
            return defaultValue;

        return (T)typeConverter.ConvertFromInvariantString(value);
    }

    #endregion

    #region Methods

    /// <returns>A task that contains the stored value</returns>
    public virtual async Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default, bool loadSharedValueIfNotFound = false)
    {
        name = NormalizeName(name);
        var value = await GetOwnValueAsync(name, storeId);

        // Store 0 holds the shared value. An empty string is not null, so it stops this fallback.
        if (value == null && storeId > 0 && loadSharedValueIfNotFound)
            value = await GetOwnValueAsync(name, 0);

        return ConvertValue(value, defaultValue);
    }

    /// <returns>A task that contains a value indicating whether a value is existing</returns>
    public virtual async Task<bool> ValueExistsAsync(string name, int storeId)
    {
        return await GetOwnValueAsync(NormalizeName(name), storeId) != null;
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task SetValueAsync<T>(string name, T value, int storeId)
    {
        name = NormalizeName(name);
        // Null is stored as an empty string, so a value set to null still counts as existing.
        var stringValue = value != null ? TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value) ?? string.Empty : string.Empty;

        _memoryCache[(name, storeId)] = await SaveRecordAsync(name, storeId, stringValue, false);
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task DeleteValueAsync(string name, int storeId)
    {
        name = NormalizeName(name);
        // After this, ValueExistsAsync returns false. Because the row stays, or is created if it
        // was missing, a later read no longer falls back to the setting.
        _memoryCache[(name, storeId)] = await SaveRecordAsync(name, storeId, null, false);
    }

    #endregion
}

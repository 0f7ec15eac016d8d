namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents a service for persisting state values
/// </summary>
public interface IBexioStateService
{
    /// <summary>
    /// Get a value
    /// </summary>
    /// <typeparam name="T">Type</typeparam>
    /// <param name="name">Name</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="defaultValue">Default value</param>
    /// <param name="loadSharedValueIfNotFound">A value indicating whether a shared (for all stores) value should be loaded if a value specific for a certain store is not found</param>
    /// <returns>Value</returns>
    Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default, bool loadSharedValueIfNotFound = false);

    /// <summary>
    /// Returns true if the record exists
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Result</returns>
    Task<bool> ValueExistsAsync(string name, int storeId);

    /// <summary>
    /// Set a value
    /// </summary>
    /// <typeparam name="T">Type</typeparam>
    /// <param name="name">Name</param>
    /// <param name="value">Value</param>
    /// <param name="storeId">Store identifier</param>
    Task SetValueAsync<T>(string name, T value, int storeId);

    /// <summary>
    /// Delete a value
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="storeId">Store identifier</param>
    Task DeleteValueAsync(string name, int storeId);
}

using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Bexio log service
/// </summary>
public interface IBexioLogService
{
    /// <summary>
    /// Insert a log item
    /// </summary>
    Task LogAsync(BexioAccountingSettings settings, int storeId, BexioLogType logType, BexioLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null);

    /// <summary>
    /// Search log items
    /// </summary>
    Task<IPagedList<BexioLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Count the log items linked to the order
    /// </summary>
    Task<int> CountByOrderAsync(int orderId);

    /// <summary>
    /// Get a log item by identifier
    /// </summary>
    Task<BexioLog> GetByIdAsync(int id);

    /// <summary>
    /// Delete a log item
    /// </summary>
    Task DeleteAsync(BexioLog logItem);

    /// <summary>
    /// Delete log items
    /// </summary>
    Task DeleteAsync(int[] ids);

    /// <summary>
    /// Delete all log items
    /// </summary>
    Task ClearAsync();

    /// <summary>
    /// Delete old log items
    /// </summary>
    Task DeleteOldRecordsAsync();
}

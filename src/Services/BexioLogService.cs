/*
 * Writes and queries the plug-in's log table. LogAsync filters by the log mode of the given
 * settings before inserting. The search, count, get and delete methods work directly on the
 * repository. DeleteOldRecordsAsync loads the settings itself to apply the retention period.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the Bexio accounting log service
/// </summary>
public class BexioLogService : IBexioLogService
{
    #region Fields

    private readonly IRepository<BexioLog> _logRepository;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public BexioLogService(IRepository<BexioLog> logRepository, ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Inserts a log item as far as the log mode of the settings allows; the details are cut to the maximum length
    /// </summary>
    public virtual async Task LogAsync(BexioAccountingSettings settings, int storeId, BexioLogType logType, BexioLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null)
    {
        // Null settings mean everything is logged. ErrorsOnly drops every level except Error, and
        // None drops all entries.
        var logMode = settings?.LogMode ?? IntegrationLogMode.All;
        if (logMode == IntegrationLogMode.None || (logMode == IntegrationLogMode.ErrorsOnly && logLevel != BexioLogLevel.Error))
            return;

        await _logRepository.InsertAsync(new BexioLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = string.IsNullOrEmpty(details) ? details : CommonHelper.EnsureMaximumLength(details, BexioAccountingDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Every filter is optional and applied only when given. The upper date is exclusive, and the
    /// result is newest first, with the id breaking ties.
    /// </summary>
    public virtual async Task<IPagedList<BexioLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;
        if (createdFromUtc.HasValue)
            query = query.Where(logItem => logItem.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(logItem => logItem.CreatedOnUtc < createdToUtc.Value);
        if (storeId.HasValue)
            query = query.Where(logItem => logItem.StoreId == storeId.Value);
        if (logTypeId.HasValue)
            query = query.Where(logItem => logItem.LogTypeId == logTypeId.Value);
        if (logLevelId.HasValue)
            query = query.Where(logItem => logItem.LogLevelId == logLevelId.Value);
        if (orderId.HasValue)
            query = query.Where(logItem => logItem.OrderId == orderId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text matches as a substring of the message, details or SKU.
            searchText = searchText.Trim();
            query = query.Where(logItem => logItem.Message.Contains(searchText) || logItem.Details.Contains(searchText) ||
                logItem.Sku.Contains(searchText));
        }

        return await query.OrderByDescending(logItem => logItem.CreatedOnUtc).ThenByDescending(logItem => logItem.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(logItem => logItem.OrderId == orderId);
    }

    public virtual async Task<BexioLog> GetByIdAsync(int id)
    {
        // Id 0 returns null without a query.
        return id == 0 ? null : await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(BexioLog logItem)
    {
        ArgumentNullException.ThrowIfNull(logItem);

        await _logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Deletes all matching ids in one statement; ids that don't exist are ignored.
        await _logRepository.DeleteAsync(logItem => ids.Contains(logItem.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Deletes every log entry of all stores.
        await _logRepository.DeleteAsync(logItem => true);
    }

    /// <summary>
    /// Deletes the log items older than the retention days of the settings (0 keeps them)
    /// </summary>
    public virtual async Task DeleteOldRecordsAsync()
    {
        // Loads the settings without a store scope. A retention of zero or less keeps every entry.
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>();
        if (settings.LogRetentionDays <= 0)
            return;

        // For example, 30 retention days delete the entries created more than 30 days before now.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(logItem => logItem.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}

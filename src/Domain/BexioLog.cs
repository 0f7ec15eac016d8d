/*
 * Integration log entry carrying a store, an order and a SKU. LogType and LogLevel are typed views
 * over the stored integer ids, so setting either one keeps both in step.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents a Bexio accounting log item
/// </summary>
public class BexioLog : BaseEntity
{
    public int StoreId { get; set; }
    public int LogTypeId { get; set; }
    public BexioLogType LogType { get => (BexioLogType)LogTypeId; set => LogTypeId = (int)value; }
    public int LogLevelId { get; set; }
    public BexioLogLevel LogLevel { get => (BexioLogLevel)LogLevelId; set => LogLevelId = (int)value; }
    public int OrderId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

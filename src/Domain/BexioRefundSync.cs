/*
 * Record of one full refund, partial refund or void for an order and its credit invoice in Bexio,
 * with retry and uncertainty fields like the order record. Typed enum properties wrap the stored
 * integer ids.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents the Bexio synchronization state of a refund or cancellation
/// </summary>
public class BexioRefundSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public int RefundTypeId { get; set; }
    public BexioRefundType RefundType { get => (BexioRefundType)RefundTypeId; set => RefundTypeId = (int)value; }
    public int StatusId { get; set; }
    public BexioRefundStatus Status { get => (BexioRefundStatus)StatusId; set => StatusId = (int)value; }
    public int RefundMethodId { get; set; }
    public BexioRefundMethod RefundMethod { get => (BexioRefundMethod)RefundMethodId; set => RefundMethodId = (int)value; }
    public decimal Amount { get; set; }
    /// <summary>
    /// A CreditInvoiceId above zero marks an existing credit invoice, and the factory only then
    /// fills in its status text and PDF flag.
    /// </summary>
    public int CreditInvoiceId { get; set; }
    public string CreditInvoiceNumber { get; set; }
    public int CreditInvoiceStatusId { get; set; }
    public string CompanyId { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public string UncertainReference { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

/*
 * Carries one refund's credit note and its delivery state to an admin view as plain settable
 * properties with no logic. Amount and the status fields are strings, so they hold display text,
 * not values for arithmetic.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioRefundModel : BaseNopEntityModel
{
    public string RefundType { get; set; }
    /// <summary>
    /// StatusId keeps the numeric status beside its text form in Status.
    /// </summary>
    public int StatusId { get; set; }
    public string Status { get; set; }
    public string RefundMethod { get; set; }
    public string Amount { get; set; }
    public string CreditInvoiceNumber { get; set; }
    public string CreditInvoiceStatus { get; set; }
    public string CreditInvoiceUrl { get; set; }
    public bool HasPdf { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOn { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime? CompletedOn { get; set; }
    public bool CanSend { get; set; }
}

/*
 * Per-order record of the Bexio sync covering upload status, document sending, payment state,
 * retry bookkeeping and timestamps. Each enum property reads and writes its integer Id field, so
 * the Id field holds the actual value, and a stored number outside the enum still casts without
 * error.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents the Bexio synchronization state of an order
/// </summary>
public class BexioOrderSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public int StatusId { get; set; }
    public BexioSyncStatus Status { get => (BexioSyncStatus)StatusId; set => StatusId = (int)value; }
    public int DocumentStatusId { get; set; }
    public BexioDocumentStatus DocumentStatus { get => (BexioDocumentStatus)DocumentStatusId; set => DocumentStatusId = (int)value; }
    public int PaymentStatusId { get; set; }
    public BexioPaymentStatus PaymentStatus { get => (BexioPaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
    public int LastSourceId { get; set; }
    public UploadSource LastSource { get => (UploadSource)LastSourceId; set => LastSourceId = (int)value; }
    /// <summary>
    /// BexioModelFactory treats an InvoiceId above zero as an existing invoice. That condition
    /// gates the invoice status, total, VAT type, PDF flag and the send and payment actions.
    /// </summary>
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; }
    public int InvoiceStatusId { get; set; }
    public decimal InvoiceTotal { get; set; }
    public decimal InvoiceTaxTotal { get; set; }
    public int MwstTypeId { get; set; }
    public string CurrencyCode { get; set; }
    public string CompanyId { get; set; }
    public int ContactId { get; set; }
    public string NetworkLink { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public string UncertainReference { get; set; }
    public DateTime? UploadedOnUtc { get; set; }
    public DateTime? IssuedOnUtc { get; set; }
    public DateTime? StatusCheckedOnUtc { get; set; }
    public int OrderNoteId { get; set; }
    public bool MarkedSentInBexio { get; set; }
    public DateTime? DocumentSentOnUtc { get; set; }
    /// <summary>
    /// A PaymentId of zero or below means no payment yet. Together with Uploaded status and an
    /// invoice, this lets the factory offer payment creation.
    /// </summary>
    public int PaymentId { get; set; }
    public int PaymentAttempts { get; set; }
    public DateTime? PaymentNextAttemptOnUtc { get; set; }
    public DateTime? PaymentCreatedOnUtc { get; set; }
    public DateTime? PaidOnUtc { get; set; }
    public DateTime? MarkedPaidOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

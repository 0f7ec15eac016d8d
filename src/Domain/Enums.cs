/*
 * Enumerations shared by the plugin's settings and sync records, and the global using makes the
 * Domain namespace visible in every file of the project. Enums that start at an explicit 1 leave 0
 * undefined, so a zero id reads as unset. For example, a LastSourceId of 0 is shown as no source.
 */
global using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

public enum ConnectionMode { PersonalAccessToken, OAuth }

public enum ExportTrigger { OrderPlaced, OrderPaid, OrderShipped, OrderCompleted, Manual }

public enum InvoiceDateSource { ExportDate, OrderCreated, OrderPaid }

public enum ShippingDateSource { ShippedDate, OrderDate }

public enum TaxMode { Auto, Net, Gross }

public enum DocumentLanguage { German, French, Italian, English, CustomerLanguage }

public enum DiscountMode { NegativePositions, DocumentDiscount }

public enum ContactMode { PerCustomer, SingleContact }

public enum ItemSyncMode { None, CustomLines, MatchAndCreate }

public enum ProductKey { Sku, ManufacturerPartNumber, Gtin, Id }

public enum InvoiceEmailMode { None, NopMessageTemplate, BexioSend }

/// <summary>Which log items are written: all, errors only or none</summary>
public enum IntegrationLogMode { All, ErrorsOnly, None }

/// <summary>
/// Members after an explicit value count up from it, so Trial is 2, TrialExpired 3 and Expired 4.
/// </summary>
public enum LicenseStatus { Valid = 1, Trial, TrialExpired, Expired }

public enum BexioSyncStatus { Pending = 1, RetryPending, Uploaded, Failed, Skipped, Abandoned, Voided }

public enum UploadSource { Scheduled = 1, Event, Manual, Bulk, FromPaymentFlow }

public enum BexioLogType { Connection = 1, OrderUpload, Contact, ContactCreate, Item, Tax, Payment, PaymentStatus, CreditNote, DocumentSending, Sync, Error }

public enum BexioLogLevel { Debug = 1, Information, Success, Warning, Error }

/// <summary>
/// Without explicit values the first member is 0, so a new record's default DocumentStatusId of 0
/// reads as None.
/// </summary>
public enum BexioDocumentStatus { None, Pending, SnapshotStored, RetryRequired, Sent, NotRequested, NotRequired, NotSent, Skipped, Failed, Abandoned }

public enum BexioPaymentStatus { None, Draft, Open, Partial, Paid, Cancelled }

/// <summary>Bexio kb_invoice status identifiers (BexioAccountingDefaults.Status*)</summary>
public enum BexioInvoiceStatus
{
    /// <summary>
    /// Member values come from BexioAccountingDefaults constants, so the ids compared in the
    /// factory's status checks are those constants, whatever order the members are listed in.
    /// </summary>
    MarkedForDeletion = BexioAccountingDefaults.StatusDeleted,
    Draft = BexioAccountingDefaults.StatusDraft,
    Pending = BexioAccountingDefaults.StatusPending,
    Paid = BexioAccountingDefaults.StatusPaid,
    Partial = BexioAccountingDefaults.StatusPartial,
    Cancelled = BexioAccountingDefaults.StatusCancelled,
    Open = BexioAccountingDefaults.StatusUnpaid
}

public enum BexioRefundStatus { Pending = 1, Created, Manual, Skipped, Failed, Abandoned }

public enum BexioRefundType { Full = 1, Partial, Void }

public enum BexioRefundMethod { None, New, Manual, DeleteDraft, CancelInvoice }

public enum CustomerType { Any, Private, Business }

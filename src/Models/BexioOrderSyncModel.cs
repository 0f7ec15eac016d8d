/*
 * Carries one order's accounting-sync state from the code that fills it to the admin grid, and
 * holds no logic of its own: every value, including the links, permission flags and log count, is
 * set from outside. Each status comes in pairs, an int identifier for filtering or comparison and
 * a ready-made display string, and both must be set together or they will disagree on screen.
 * Properties marked with a resource display name get a localized column label, while unmarked ones
 * serve the view as data only. Nullable timestamps stay null until that step has happened.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models
{
    /// <summary>
    /// Represents one customer order displayed on the order-sync admin page
    /// </summary>
    public record BexioOrderSyncModel : BaseNopEntityModel
    {
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="BexioOrderSyncModel"/> class
        /// </summary>
        public BexioOrderSyncModel()
        {
            // Starting with an empty list means a freshly built model can be enumerated by the
            // view without a null check when the order has no refunds; the public setter can still
            // replace it, including with null. The list is separate from RefundsSummary, and
            // nothing here keeps the two consistent. As a record member it is compared by
            // reference, so two models holding equal but distinct lists are not equal.
            Refunds = new List<BexioRefundModel>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the nopCommerce order identifier (Id)
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the custom order number
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.OrderId")]
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// Gets or sets the store the order belongs to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Gets or sets the nopCommerce order status identifier (int)
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the nopCommerce order status (string)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the nopCommerce order payment status identifier (int)
        /// </summary>
        public int PaymentStatusId { get; set; }

        /// <summary>
        /// Gets or sets the nopCommerce order payment status (string)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.PaymentStatus")]
        public string PaymentStatus { get; set; }

        /// <summary>
        /// Gets or sets the document status identifier (int)
        /// </summary>
        public int DocumentStatusId { get; set; }

        /// <summary>
        /// Gets or sets the document status (string)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.DocumentStatus")]
        public string DocumentStatus { get; set; }

        /// <summary>
        /// Gets or sets the invoice identifier (Id)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Invoice")]
        public int InvoiceId { get; set; }

        /// <summary>
        /// Gets or sets the invoice number (document_nr) in Bexio
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.InvoiceNumber")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Gets or sets the invoice status id model (int)
        /// </summary>
        public int InvoiceStatusId { get; set; }

        /// <summary>
        /// Gets or sets the invoice status in Bexio
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.InvoiceStatus")]
        public string InvoiceStatus { get; set; }

        /// <summary>
        /// Gets or sets the invoice total
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.InvoiceTotal")]
        public string InvoiceTotal { get; set; }

        /// <summary>
        /// Gets or sets the mwst type in Bexio
        /// </summary>
        public string MwstType { get; set; }

        /// <summary>
        /// Gets or sets the payment id in Bexio (Zahlungseingang)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Payment")]
        public int PaymentId { get; set; }

        /// <summary>
        /// Gets or sets the payment created date on    Bexio
        /// </summary>
        public DateTime? PaymentCreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the last source in Bexio
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.LastSource")]
        public string LastSource { get; set; }

        /// <summary>
        /// Gets or sets the sync attempts model (int)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Attempts")]
        public int Attempts { get; set; }

        /// <summary>
        /// Gets or sets the last error in Bexio
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.LastError")]
        public string LastError { get; set; }

        /// <summary>
        /// Gets or sets the next attempt time for the sync process
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.NextAttemptOn")]
        public DateTime? NextAttemptOn { get; set; }

        /// <summary>
        /// Gets or sets the uploaded on time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.UploadedOn")]
        public DateTime? UploadedOn { get; set; }

        /// <summary>
        /// Gets or sets the paid on time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.PaidOn")]
        public DateTime? PaidOn { get; set; }

        /// <summary>
        /// Gets or sets the marked paid on time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.MarkedPaidOn")]
        public DateTime? MarkedPaidOn { get; set; }

        /// <summary>
        /// Gets or sets the document sent on time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.DocumentSentOn")]
        public DateTime? DocumentSentOn { get; set; }

        /// <summary>
        /// Gets or sets the updated on time
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// Gets or sets the refunds summary string in Bexio
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Refunds")]
        public string RefundsSummary { get; set; }

        #region Calculated Member

        /// <summary>
        /// Gets or sets the OpenInBexioUrl of the order
        /// </summary>
        public string OpenInBexioUrl { get; set; }

        /// <summary>
        /// Gets or sets the ContactUrl of the order
        /// </summary>
        public string ContactUrl { get; set; }

        /// <summary>
        /// Gets or sets the Network Link of the order
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.PaymentLink")]
        public string NetworkLink { get; set; }

        /// <summary>
        /// Gets or sets the IsEnabled of the order
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the can edit of the order
        /// </summary>
        public bool CanEdit { get; set; }

        /// <summary>
        /// Gets or sets the can view log of the order
        /// </summary>
        public bool CanViewLog { get; set; }

        /// <summary>
        /// Gets or sets the HasPdf (Invoice) of the order
        /// </summary>
        public bool HasPdf { get; set; }

        /// <summary>
        /// Gets or sets the Can send document of the order
        /// </summary>
        public bool CanSendDocument { get; set; }

        /// <summary>
        /// Gets or sets the can create payment of the order
        /// </summary>
        public bool CanCreatePayment { get; set; }

        /// <summary>
        /// Gets or sets the log count of the order
        /// </summary>
        public int LogCount { get; set; }

        /// <summary>
        /// Gets or sets the refunds list of the order
        /// </summary>
        public IList<BexioRefundModel> Refunds { get; set; }

        #endregion

        #endregion
    }
}

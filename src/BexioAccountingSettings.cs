using Nop.Core.Configuration;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting
{
    public class BexioAccountingSettings : ISettings
    {
        // Connection
        public bool Enabled { get; set; }
        public ConnectionMode ConnectionMode { get; set; }
        public string AccessToken { get; set; }                     // OAuth token (filled in oauth flow)
        public DateTime? TokenSavedOnUtc { get; set; }
        public DateTime? TokenExpiresOnUtc { get; set; }

        // OAuth 2 app (only for OAuth mode)
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        // Company (from the connected Bexio account)
        public string CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyVatNumber { get; set; }

        // User (from the connected Bexio account)
        public int UserId { get; set; }
        public string UserName { get; set; }

        // Export trigger
        public ExportTrigger ExportTrigger { get; set; }
        public DateTime ExportFromDateUtc { get; set; }             // process orders from this date on
        public string ExcludedPaymentMethods { get; set; }          // CSV of payment method system names to skip
        public bool SkipZeroTotalOrders { get; set; }
        public int MaxUploadAttempts { get; set; }

        // Invoice
        public bool IssueInvoices { get; set; }
        public InvoiceDateSource InvoiceDateSource { get; set; }
        public ShippingDateSource ShippingDateSource { get; set; }
        public TaxMode TaxMode { get; set; }
        public DocumentLanguage DocumentLanguage { get; set; }
        public string InvoiceTitle { get; set; }
        public string InvoiceHeader { get; set; }
        public string InvoiceFooter { get; set; }
        public int PaymentTermDays { get; set; }                  // 0 = same date, otherwise +N days
        public int UnitId { get; set; }                           // optional article unit
        public int PaymentTypeId { get; set; }
        public int InvoiceBankAccountId { get; set; }
        public bool UseOrderCurrency { get; set; }                // if true: currency_id from order, else from nopCommerce

        // Discount
        public DiscountMode DiscountMode { get; set; }

        // Contact
        public ContactMode ContactMode { get; set; }
        public int SingleContactId { get; set; }                  // for SingleContact
        public bool UseCompanyAsContact { get; set; }                      // Create and use the contact person within the linked customer's company (company name and contact name are taken from the customer's address)
        public string ContactKey { get; set; }                     // contact lookup key; null = email
        public bool? AllowContactCreation { get; set; }            // null = the connection's default

        // Items
        public ItemSyncMode ItemSyncMode { get; set; }
        public ProductKey ProductKey { get; set; }
        public int SalesAccountId { get; set; }
        public int ServiceAccountId { get; set; }
        public int ShippingAccountId { get; set; }
        public int PaymentFeeAccountId { get; set; }
        public int DiscountAccountId { get; set; }
        public int GiftCardAccountId { get; set; }
        public int RoundingAccountId { get; set; }
        public int StandardTaxId { get; set; }
        public int ReducedTaxId { get; set; }
        public int SpecialTaxId { get; set; }
        public int ZeroTaxId { get; set; }
        public string ExportTaxNote { get; set; }

        // Payment
        public bool CreatePayments { get; set; }
        public int DefaultPaymentBankAccountId { get; set; }
        public bool MarkOrdersPaid { get; set; }                  // mark order as PAID in nopCommerce after payment sync

        // Refund / Void
        public bool SyncRefunds { get; set; }
        public bool VoidCancelledOrders { get; set; }

        // Bexio emailing
        public InvoiceEmailMode InvoiceEmailMode { get; set; }
        public bool AddInvoiceToOrderNotes { get; set; }
        public bool MarkAsSentInBexio { get; set; }
        public string BexioSendSubject { get; set; }
        public string BexioSendMessage { get; set; }

        // Logging & Internal
        public IntegrationLogMode LogMode { get; set; }
        public int LogRetentionDays { get; set; }                 // delete old log entries after N days
        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }
        public int Version { get; set; }
    }
}

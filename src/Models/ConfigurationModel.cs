/*
 * Carries the add-on's admin settings form between the server and its Razor view, with each
 * setting paired with a per-store override flag and, for choice fields, a list of options. It
 * follows the nopCommerce multi-store pattern: ActiveStoreScopeConfiguration names the store being
 * edited, and each _OverrideForStore flag marks whether that store keeps its own value for the
 * setting beside it. Connection status, warnings and licence data travel the same way, as read-out
 * values for the page rather than as edited settings. As a record, two instances are equal when
 * every property matches, and the list properties match only when they are the same list object.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

/// <summary>
/// Represents the Bexio accounting plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Gives every option list and collection an empty starting value, so a view or mapping step
    /// can enumerate them without a null check even when nothing has been loaded. Strings, numbers
    /// and LicenseStatus are left at their defaults.
    /// </summary>
    public ConfigurationModel()
    {
        // For an IList<T> target, each collection expression [] produces a new, empty List<T>, so
        // no two properties share one list.
        SetupWarnings = [];
        AvailableConnectionModes = [];
        AvailableExportTriggers = [];
        AvailableInvoiceDateSources = [];
        AvailableShippingDateSources = [];
        AvailableTaxModes = [];
        AvailableDocumentLanguages = [];
        AvailableDiscountModes = [];
        AvailablePaymentMethods = [];
        SelectedExcludedPaymentMethods = [];
        AvailableUnits = [];
        AvailablePaymentTypes = [];
        AvailableInvoiceBankAccounts = [];
        AvailableContactModes = [];
        AvailableItemSyncModes = [];
        AvailableProductKeys = [];
        AvailableSalesAccounts = [];
        AvailableAccounts = [];
        AvailableTaxes = [];
        AvailableBankAccounts = [];
        AvailablePaymentAccounts = [];
        // PaymentMethods is set here together with the option lists, so a form with no payment
        // rows still renders an empty table.
        PaymentMethods = [];
        AvailableInvoiceEmailModes = [];
        AvailableLogModes = [];
    }

    /// <summary>
    /// Store scope for the form. In nopCommerce, 0 means the settings shared by all stores, and any
    /// other value is a store id, which decides whether the override checkboxes apply.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// The flag holds nothing when the scope is 0. In a store scope it is true when that store
    /// stores its own Enabled value instead of inheriting the shared one.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ConnectionMode")]
    public int ConnectionModeId { get; set; }
    public bool ConnectionModeId_OverrideForStore { get; set; }
    /// <summary>
    /// Options for ConnectionModeId. A SelectListItem value is text, so the selected option binds
    /// back into the int only when its Value is a number.
    /// </summary>
    public IList<SelectListItem> AvailableConnectionModes { get; set; }

    /// <summary>
    /// DataType.Password makes the editor render a masked input, and NoTrim stops nopCommerce from
    /// trimming whitespace when the value binds. As a result, the token is kept exactly as it was
    /// typed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.AccessToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string AccessToken { get; set; }
    public bool AccessToken_OverrideForStore { get; set; }
    /// <summary>
    /// Kept separate from AccessToken, so the page can show whether a token is stored whatever
    /// AccessToken itself holds.
    /// </summary>
    public bool HasAccessToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ClientId")]
    public string ClientId { get; set; }
    public bool ClientId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ClientSecret")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ClientSecret { get; set; }
    public bool ClientSecret_OverrideForStore { get; set; }
    public bool HasClientSecret { get; set; }
    /// <summary>
    /// There is no RefreshToken field in the model, so this flag is the form's only view of whether
    /// one exists.
    /// </summary>
    public bool HasRefreshToken { get; set; }

    /// <summary>
    /// RedirectUri and Scopes have no override flags, so the form treats them the same in every
    /// store scope.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.RedirectUri")]
    public string RedirectUri { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.Scopes")]
    public string Scopes { get; set; }
    /// <summary>
    /// IsConnected, the company and user fields, and the token-expiry values below are status for
    /// display, with no display-name resources and no override flags.
    /// </summary>
    public bool IsConnected { get; set; }
    public bool HasCredentials { get; set; }
    public string CompanyName { get; set; }
    public string CompanyVatNumber { get; set; }
    public string UserName { get; set; }
    /// <summary>
    /// Nullable, so a missing expiry stays null rather than showing as DateTime.MinValue.
    /// TokenExpiresSoon and TokenExpired are separate flags that have already been worked out, so
    /// the view needs no date maths of its own.
    /// </summary>
    public DateTime? TokenExpiresOn { get; set; }
    public bool TokenExpiresSoon { get; set; }
    public bool TokenExpired { get; set; }
    /// <summary>
    /// Collects any number of warning lines to show together. Empty when the constructor leaves it
    /// untouched.
    /// </summary>
    public IList<string> SetupWarnings { get; set; }
    /// <summary>
    /// A single message, null when there is nothing to report, set apart from SetupWarnings.
    /// </summary>
    public string ListsError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ExportTrigger")]
    public int ExportTriggerId { get; set; }
    public bool ExportTriggerId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableExportTriggers { get; set; }

    /// <summary>
    /// UIHint picks the nopCommerce DateTime editor template. The type is not nullable, so an empty
    /// post binds to DateTime.MinValue instead of null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ExportFromDateUtc")]
    [UIHint("DateTime")]
    public DateTime ExportFromDateUtc { get; set; }
    public bool ExportFromDateUtc_OverrideForStore { get; set; }

    /// <summary>
    /// Multi-select binding, where each entry is the Value text of a chosen item in
    /// AvailablePaymentMethods. A form that selects nothing gives an empty list, because the
    /// constructor sets one.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ExcludedPaymentMethods")]
    public IList<string> SelectedExcludedPaymentMethods { get; set; }
    /// <summary>
    /// This flag is named after ExcludedPaymentMethods, not SelectedExcludedPaymentMethods. Any
    /// code that pairs flags with properties by name has to map the two by hand.
    /// </summary>
    public bool ExcludedPaymentMethods_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePaymentMethods { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SkipZeroTotalOrders")]
    public bool SkipZeroTotalOrders { get; set; }
    public bool SkipZeroTotalOrders_OverrideForStore { get; set; }

    /// <summary>
    /// The model applies no range here. Zero, negative or very large values bind exactly as
    /// entered.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.MaxUploadAttempts")]
    public int MaxUploadAttempts { get; set; }
    public bool MaxUploadAttempts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.IssueInvoices")]
    public bool IssueInvoices { get; set; }
    public bool IssueInvoices_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceDateSource")]
    public int InvoiceDateSourceId { get; set; }
    public bool InvoiceDateSourceId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ShippingDateSource")]
    public int ShippingDateSourceId { get; set; }
    public bool ShippingDateSourceId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableShippingDateSources { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.TaxMode")]
    public int TaxModeId { get; set; }
    public bool TaxModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTaxModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.DocumentLanguage")]
    public int DocumentLanguageId { get; set; }
    public bool DocumentLanguageId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableDocumentLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceTitle")]
    public string InvoiceTitle { get; set; }
    public bool InvoiceTitle_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceHeader")]
    public string InvoiceHeader { get; set; }
    public bool InvoiceHeader_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceFooter")]
    public string InvoiceFooter { get; set; }
    public bool InvoiceFooter_OverrideForStore { get; set; }

    /// <summary>
    /// The model applies no range here either, so any int the form sends, including zero or a
    /// negative number, arrives unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.PaymentTermDays")]
    public int PaymentTermDays { get; set; }
    public bool PaymentTermDays_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.UnitId")]
    public int UnitId { get; set; }
    public bool UnitId_OverrideForStore { get; set; }
    /// <summary>
    /// Options for UnitId. The same option-list pattern applies to the payment type and invoice
    /// bank account pickers that follow.
    /// </summary>
    public IList<SelectListItem> AvailableUnits { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.PaymentTypeId")]
    public int PaymentTypeId { get; set; }
    public bool PaymentTypeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePaymentTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceBankAccountId")]
    public int InvoiceBankAccountId { get; set; }
    public bool InvoiceBankAccountId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceBankAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.UseOrderCurrency")]
    public bool UseOrderCurrency { get; set; }
    public bool UseOrderCurrency_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.DiscountMode")]
    public int DiscountModeId { get; set; }
    public bool DiscountModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableDiscountModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ContactMode")]
    public int ContactModeId { get; set; }
    public bool ContactModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableContactModes { get; set; }

    /// <summary>
    /// An int id with no option list of its own, so it is entered as a plain number.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SingleContactId")]
    public int SingleContactId { get; set; }
    public bool SingleContactId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.UseCompanyAsContact")]
    public bool UseCompanyAsContact { get; set; }
    public bool UseCompanyAsContact_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ItemSyncMode")]
    public int ItemSyncModeId { get; set; }
    public bool ItemSyncModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableItemSyncModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public bool ProductKeyId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SalesAccountId")]
    public int SalesAccountId { get; set; }
    public bool SalesAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ServiceAccountId")]
    public int ServiceAccountId { get; set; }
    public bool ServiceAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ShippingAccountId")]
    public int ShippingAccountId { get; set; }
    public bool ShippingAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.PaymentFeeAccountId")]
    public int PaymentFeeAccountId { get; set; }
    public bool PaymentFeeAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.DiscountAccountId")]
    public int DiscountAccountId { get; set; }
    public bool DiscountAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.GiftCardAccountId")]
    public int GiftCardAccountId { get; set; }
    public bool GiftCardAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.RoundingAccountId")]
    public int RoundingAccountId { get; set; }
    public bool RoundingAccountId_OverrideForStore { get; set; }
    /// <summary>
    /// The seven account ids above have no lists of their own. They take their options from these
    /// two shared lists.
    /// </summary>
    public IList<SelectListItem> AvailableSalesAccounts { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Product price tax classes (Tax groups in bexio) Id for Standard Vat applied
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.StandardTaxId")]
    public int StandardTaxId { get; set; }
    public bool StandardTaxId_OverrideForStore { get; set; }

    /// <summary>
    /// Product price tax classes (Tax groups in bexio) Id for Reduced Vat applied
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ReducedTaxId")]
    public int ReducedTaxId { get; set; }
    public bool ReducedTaxId_OverrideForStore { get; set; }

    /// <summary>
    /// Product price tax classes (Tax groups in bexio) Id for Special price Vat applied
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SpecialTaxId")]
    public int SpecialTaxId { get; set; }
    public bool SpecialTaxId_OverrideForStore { get; set; }

    /// <summary>
    /// Product price tax classes (Tax groups in bexio) Id for Zero pricing Vat applied
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ZeroTaxId")]
    public int ZeroTaxId { get; set; }
    public bool ZeroTaxId_OverrideForStore { get; set; }
    /// <summary>
    /// The one option list shared by the four tax-group ids above.
    /// </summary>
    public IList<SelectListItem> AvailableTaxes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.ExportTaxNote")]
    public string ExportTaxNote { get; set; }
    public bool ExportTaxNote_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.CreatePayments")]
    public bool CreatePayments { get; set; }
    public bool CreatePayments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.DefaultPaymentBankAccountId")]
    public int DefaultPaymentBankAccountId { get; set; }
    public bool DefaultPaymentBankAccountId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableBankAccounts { get; set; }
    public IList<SelectListItem> AvailablePaymentAccounts { get; set; }
    /// <summary>
    /// One row for each payment method. The rows post back by index as a nested list, so the order
    /// of rows on the page must match the list order for AccountValue to reach the right method.
    /// </summary>
    public IList<PaymentMethodModel> PaymentMethods { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.MarkOrdersPaid")]
    public bool MarkOrdersPaid { get; set; }
    public bool MarkOrdersPaid_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SyncRefunds")]
    public bool SyncRefunds { get; set; }
    public bool SyncRefunds_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.VoidCancelledOrders")]
    public bool VoidCancelledOrders { get; set; }
    public bool VoidCancelledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.InvoiceEmailMode")]
    public int InvoiceEmailModeId { get; set; }
    public bool InvoiceEmailModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceEmailModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.AddInvoiceToOrderNotes")]
    public bool AddInvoiceToOrderNotes { get; set; }
    public bool AddInvoiceToOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.MarkAsSentInBexio")]
    public bool MarkAsSentInBexio { get; set; }
    public bool MarkAsSentInBexio_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.BexioSendSubject")]
    public string BexioSendSubject { get; set; }
    public bool BexioSendSubject_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.BexioSendMessage")]
    public string BexioSendMessage { get; set; }
    public bool BexioSendMessage_OverrideForStore { get; set; }
    /// <summary>
    /// Has no display-name resource and no override flag, so it is never shown as a labelled field.
    /// It carries an id for the page to use.
    /// </summary>
    public int MessageTemplateId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// LogRetentionDays and showDebugInfo have no override flags, so each holds one value that does
    /// not change with the store scope.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// The property name and the resource key both start with a lower-case letter. Any binding or
    /// lookup must use that exact case.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    // LICENSE

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.SerialNumber")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// SerialNumber and StoreUrl have no override flags, unlike the export and invoice settings.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Fields.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// A settable status value with no display-name resource, filled for the page to show.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    /// <summary>
    /// Held as text, not as a date, so the page shows it exactly as given and no date logic runs on
    /// it here.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    #region Nested Classes
    /// <summary>
    /// The row type for PaymentMethods. SystemName identifies the method, FriendlyName is its
    /// label, and AccountValue holds the chosen account.
    /// </summary>
    public record PaymentMethodModel : BaseNopModel
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        /// <summary>
        /// Kept as a string rather than an int, so an empty choice binds as null or empty instead
        /// of failing to convert.
        /// </summary>
        public string AccountValue { get; set; }
    }
    #endregion
}

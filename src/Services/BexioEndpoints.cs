namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Paths of the Bexio API (appended to <see cref="BexioAccountingDefaults.ApiUrl"/>); the last group are segments after an invoice id.
/// </summary>
public static class BexioEndpoints
{
    public const string Taxes = "/3.0/taxes";
    public const string BankAccounts = "/3.0/banking/accounts";
    public const string Accounts = "/2.0/accounts";
    public const string Units = "/2.0/unit";
    public const string PaymentTypes = "/2.0/payment_type";
    public const string Languages = "/2.0/language";
    public const string Countries = "/2.0/country";
    public const string Contacts = "/2.0/contact";
    public const string Articles = "/2.0/article";
    public const string Invoices = "/2.0/kb_invoice";

    public const string CustomPositions = "kb_position_custom";
    public const string IssueInvoice = "issue";
    public const string CancelInvoice = "cancel";
    public const string MarkSent = "mark_as_sent";
    public const string SendInvoice = "send";
    public const string Payments = "payment";
}

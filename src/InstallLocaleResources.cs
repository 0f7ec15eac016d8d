/*
 * Builds the plug-in's English locale texts as one key-to-text dictionary and writes them through
 * the nopCommerce localization service. Labels for the settings form and the grids come from the
 * last segment of each key, run through Words. Hints come paired with the settings keys. Enum
 * texts are made for every enum in the namespace of ConnectionMode, and payment-method prompts
 * reuse their own labels. A fixed table at the end replaces derived labels that Words renders
 * poorly and adds the messages. InstallAsync and UpdateAsync write the dictionary, and
 * UnInstallAsync rebuilds it to know which keys to delete.
 */
using System.Text.RegularExpressions;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.BexioAccounting;

/// <summary>
/// The plug-in's locale resources: every key its code and models read, in English.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix of the admin label keys. It is joined to each name in the first two loops and to some
    /// keys of the fixed table, and it ends with a dot so the names follow it directly.
    /// </summary>
    private const string A = "Admin.MelveVo.Plugin.Misc.BexioAccounting.";

    /// <summary>A name in words: "SalesAccountId" is "Sales account"</summary>
    private static string Words(string name)
    {
        // The lookbehind and lookahead match the empty spot between a lower-case and an upper-case
        // letter, so a space is inserted there and no characters are removed. The result is then
        // lower-cased, e.g. "SalesAccountId" becomes "sales account id". Runs of capitals get no
        // spaces, so "OAuth" becomes "oauth".
        var text = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
        // Drops a trailing " id" word, so "sales account id" becomes "sales account". A name that
        // is only "Id" has no space before it and stays "id".
        text = text.EndsWith(" id") ? text[..^3] : text;
        // Capitalises only the first character, giving "Sales account". An empty name would throw
        // here, as text[0] does not exist.
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Rebuilt on each call, with no shared state. Entries are set through the indexer, so a later
    /// write to the same key replaces the earlier text instead of throwing. The fixed table at the
    /// end relies on this to win over the derived labels.
    /// </summary>
    private static Dictionary<string, string> GetResources()
    {
        var resources = new Dictionary<string, string>();

        // Labels of the settings form: the label is the name in words, then its hint
        foreach (var (name, hint) in new[]
        {
            ("Fields.Enabled", "Export the orders of this store to Bexio."),
            ("Fields.ConnectionMode", "Personal access token or OAuth sign-in."),
            ("Fields.AccessToken", "Your Bexio personal access token."),
            ("Fields.ClientId", "OAuth client ID of your Bexio app."),
            ("Fields.ClientSecret", "OAuth client secret of your Bexio app."),
            ("Fields.RedirectUri", "Register this address in your Bexio app."),
            ("Fields.Scopes", "OAuth scopes requested."),
            ("Fields.ExportTrigger", "Order event that queues the export."),
            ("Fields.ExportFromDateUtc", "Only orders created from this date on are exported."),
            ("Fields.ExcludedPaymentMethods", "Orders paid by these methods are not exported."),
            ("Fields.SkipZeroTotalOrders", "Do not export orders with a zero total."),
            ("Fields.MaxUploadAttempts", "Attempts before an upload is abandoned."),
            ("Fields.IssueInvoices", "Issue the invoices; otherwise they stay drafts."),
            ("Fields.InvoiceDateSource", "Date used as the invoice date."),
            ("Fields.ShippingDateSource", "Date used as the delivery date."),
            ("Fields.TaxMode", "Net or gross amounts on the invoice."),
            ("Fields.DocumentLanguage", "Language of the invoice texts."),
            ("Fields.InvoiceTitle", "Title of the invoice."),
            ("Fields.InvoiceHeader", "Text above the positions."),
            ("Fields.InvoiceFooter", "Text below the positions."),
            ("Fields.PaymentTermDays", "Days until the invoice is due."),
            ("Fields.UnitId", "Bexio unit of the positions."),
            ("Fields.PaymentTypeId", "Bexio payment type of the invoice."),
            ("Fields.InvoiceBankAccountId", "Bank account printed on the invoice."),
            ("Fields.UseOrderCurrency", "Invoice in the order currency."),
            ("Fields.DiscountMode", "How discounts are written."),
            ("Fields.ContactMode", "One contact per customer or one for all."),
            ("Fields.SingleContactId", "Bexio contact ID used for all invoices."),
            ("Fields.UseCompanyAsContact", "Use the company of the address as contact."),
            ("Fields.ItemSyncMode", "Positions as custom lines or Bexio articles."),
            ("Fields.ProductKey", "Product field matched with the article number."),
            ("Fields.SalesAccountId", "Revenue account of products."),
            ("Fields.ServiceAccountId", "Revenue account of services."),
            ("Fields.ShippingAccountId", "Account of shipping fees."),
            ("Fields.PaymentFeeAccountId", "Account of payment fees."),
            ("Fields.DiscountAccountId", "Account of discounts."),
            ("Fields.GiftCardAccountId", "Account of gift cards."),
            ("Fields.RoundingAccountId", "Account of rounding differences."),
            ("Fields.StandardTaxId", "Bexio tax of the standard rate."),
            ("Fields.ReducedTaxId", "Bexio tax of the reduced rate."),
            ("Fields.SpecialTaxId", "Bexio tax of the special rate."),
            ("Fields.ZeroTaxId", "Bexio tax of tax-free lines."),
            ("Fields.ExportTaxNote", "Note on tax-free export invoices."),
            ("Fields.CreatePayments", "Register the payments of paid orders in Bexio."),
            ("Fields.DefaultPaymentBankAccountId", "Bank account of payments without a mapping."),
            ("Fields.MarkOrdersPaid", "Mark orders paid when Bexio shows them paid."),
            ("Fields.SyncRefunds", "Write credit notes for refunds."),
            ("Fields.VoidCancelledOrders", "Cancel the invoice of cancelled orders."),
            ("Fields.InvoiceEmailMode", "How the invoice reaches the customer."),
            ("Fields.AddInvoiceToOrderNotes", "Attach the invoice PDF to an order note."),
            ("Fields.MarkAsSentInBexio", "Mark the invoice as sent in Bexio."),
            ("Fields.BexioSendSubject", "Subject of the Bexio e-mail."),
            ("Fields.BexioSendMessage", "Message of the Bexio e-mail; it must hold [Network Link]."),
            ("Fields.LogMode", "Which events are logged."),
            ("Fields.LogRetentionDays", "Days to keep log entries."),
            ("Fields.showDebugInfo", "Write a debug log file."),
            ("Fields.SerialNumber", "Licence serial number."),
            ("Fields.StoreUrl", "Store address the licence is bound to.")
        })
        {
            // The label is the part after the last dot, in words: "Fields.SalesAccountId" gives
            // "Sales account". With no dot, LastIndexOf returns -1 and the slice starts at 0, so
            // the whole name is used. The hint key is the same key plus ".Hint".
            resources[A + name] = Words(name[(name.LastIndexOf('.') + 1)..]);
            resources[A + name + ".Hint"] = hint;
        }

        // Labels of the grids, search forms and tax mapping form: the name in words
        foreach (var name in ("TaxMapping.Fields.Store TaxMapping.Fields.Country TaxMapping.Fields.CustomerType TaxMapping.Fields.TaxId " +
            "TaxMapping.Fields.AccountId TaxMapping.Fields.MwstType TaxMapping.Fields.TaxNote TaxMapping.Fields.DisplayOrder " +
            "Log.Store Log.LogType Log.LogLevel Log.OrderId Log.Sku Log.Message Log.Details Log.CreatedOn " +
            "Log.Search.CreatedFrom Log.Search.CreatedTo Log.Search.Store Log.Search.LogType Log.Search.LogLevel Log.Search.OrderId Log.Search.SearchText " +
            "Sync.OrderId Sync.Store Sync.Status Sync.PaymentStatus Sync.DocumentStatus Sync.Invoice Sync.InvoiceNumber Sync.InvoiceStatus " +
            "Sync.InvoiceTotal Sync.Payment Sync.LastSource Sync.Attempts Sync.LastError Sync.NextAttemptOn Sync.UploadedOn Sync.PaidOn " +
            "Sync.MarkedPaidOn Sync.DocumentSentOn Sync.UpdatedOn Sync.Refunds Sync.PaymentLink " +
            "Sync.Search.Store Sync.Search.Status Sync.Search.PaymentStatus Sync.Search.OrderId Sync.Search.InvoiceText Sync.Missing.From Sync.Missing.To").Split(' '))
            resources[A + name] = Words(name[(name.LastIndexOf('.') + 1)..]);

        // Enum texts as ToSelectListAsync and GetLocalizedEnumAsync read them
        foreach (var type in typeof(ConnectionMode).Assembly.GetTypes().Where(type => type.IsEnum && type.Namespace == typeof(ConnectionMode).Namespace))
            foreach (var member in Enum.GetNames(type))
                resources[$"Enums.{type}.{member}"] = Words(member);

        // Only the label of each payment service pair is read. It serves both as the end of the
        // key after the prompt prefix and as the text itself.
        foreach (var (_, label) in BexioAccountingDefaults.PaymentServices)
            resources[BexioAccountingDefaults.PaymentMethodPromptResourcePrefix + label] = label;

        // Written last so these texts overwrite what Words derived where it gives the wrong
        // casing: "ClientId" would be "Client", "RedirectUri" would be "Redirect uri" and the
        // OAuth enum member would be "Oauth". The enum key uses FullName, matching the type name
        // the enum loop puts into its keys. Many keys here lie outside the prefix in A. The {0} to
        // {7} parts are composite-format slots, so their count must match the arguments given when
        // the text is formatted.
        foreach (var (key, text) in new Dictionary<string, string>
        {
            [A + "Fields.ExportFromDateUtc"] = "Export from (UTC)",
            [A + "Fields.ClientId"] = "Client ID",
            [A + "Fields.RedirectUri"] = "Redirect URI",
            [A + "Fields.SingleContactId"] = "Single contact ID",
            [$"Enums.{typeof(ConnectionMode).FullName}.{nameof(ConnectionMode.OAuth)}"] = "OAuth",
            [A + "Log.Sku"] = "SKU",
            [A + "General.ChooseItem"] = "Choose",
            [A + "General.None"] = "None",
            [A + "General.NotConfigured"] = "Not configured",
            ["Plugins.ZENDATRA.BexioAccounting.Account.CredentialsRequired"] = "Save the client ID and secret first.",
            ["Plugins.ZENDATRA.BexioAccounting.Account.Error"] = "Bexio sign-in failed: {0}",
            ["Plugins.ZENDATRA.BexioAccounting.Account.InvalidCallback"] = "The Bexio sign-in answer is invalid or expired.",
            ["Plugins.ZENDATRA.BexioAccounting.Account.Success"] = "Connected to Bexio: {0}",
            ["Plugins.ZENDATRA.BexioAccounting.Account.Disconnect"] = "Disconnected from Bexio.",
            ["Plugins.ZENDATRA.BexioAccounting.Integration.ReloadLists.Success"] = "Bexio lists reloaded.",
            ["Plugins.ZENDATRA.BexioAccounting.Integration.SelectDefault"] = "Select",
            ["Plugins.Misc.BexioAccounting.Resources.Restored"] = "Texts restored.",
            ["Plugins.Misc.BexioAccounting.Task.Busy"] = "An export is still running.",
            ["Plugins.Misc.BexioAccounting.Task.Completed"] = "Processed {0}: {1} uploaded, {2} failed, {3} skipped, {4} payments, {5} documents, {6} credit notes, {7} marked paid.",
            ["Plugins.Misc.BexioAccounting.Warning.TokenExpired"] = "The Bexio token expired on {0}.",
            ["Plugins.Misc.BexioAccounting.Warning.TokenExpiring"] = "The Bexio token expires on {0}.",
            ["Plugins.MelveVo.BexioAccounting.Settings.BexioSendMessage.MissingTablePlaceholder"] = "[Network Link] was added to the message.",
            ["Plugins.MelveVo.BexioAccounting.Error.SingleContact"] = "The single contact cannot be read: {0}",
            ["Plugins.MelveVo.BexioAccounting.Fields.Any"] = "Any",
            ["Plugins.MelveVo.BexioAccounting.Fields.Automatic"] = "Automatic",
            ["Plugins.MelveVo.BexioAccounting.Fields.MwstType.Automatic"] = "Automatic",
            ["Plugins.MelveVo.BexioAccounting.Fields.MwstType.None"] = "Including VAT",
            ["Plugins.MelveVo.BexioAccounting.Fields.MwstType.Nu"] = "Excluding VAT",
            ["Plugins.MelveVo.BexioAccounting.Fields.MwstType.Ui"] = "Exempt",
            ["Plugins.MelveVo.BexioAccounting.TaxMapping.Added"] = "Mapping added.",
            ["Plugins.MelveVo.BexioAccounting.TaxMapping.Updated"] = "Mapping updated.",
            ["Plugins.MelveVo.BexioAccounting.TaxMapping.Deleted"] = "Mapping deleted.",
            ["Plugins.MelveVo.BexioAccounting.TaxMapping.Validation.MappingRequired"] = "Choose a tax, an account, a VAT type or a note.",
            ["MelveVo.Bexio.Plugin.Misc.BexioAccounting.ApiTest"] = "Connected to {0} (VAT {1}) as {2}.",
            ["MelveVo.Bexio.Plugin.Misc.BexioAccounting.ApiTestFailed"] = "Bexio connection failed: {0}",
            ["MelveVo.Bexio.Plugin.Misc.BexioAccounting.Processed.NA"] = "n/a",
            ["MelveVo.BexioAccounting.Admin.Menu.Root"] = "Bexio Accounting",
            ["MelveVo.BexioAccounting.Admin.Orders"] = "Orders",
            ["MelveVo.BexioAccounting.Admin.Menu.Configuration"] = "Configuration",
            ["MelveVo.BexioAccounting.Admin.Logs"] = "Log",
            ["MelveVo.BexioAccounting.Admin.Menu.Tools"] = "Tax mapping",
            ["Bexio.OrderSync.ExportSucceeded"] = "Order exported as invoice {0}.",
            ["Bexio.OrderSync.ExportFailed"] = "Export failed: {0}",
            ["Bexio.OrderSync.RefreshSucceeded"] = "Status of invoice {0} refreshed.",
            ["Bexio.OrderSync.PaymentRegistered"] = "Payment {0} registered.",
            ["Bexio.OrderSync.PaymentFailed"] = "Payment failed: {0}",
            ["Bexio.OrderSync.SendSucceeded"] = "Invoice {0} sent.",
            ["Bexio.OrderSync.RefundSendSucceeded"] = "Credit note written.",
            ["Bexio.OrderSync.RefundSendFailed"] = "Credit note failed: {0}",
            ["Bexio.OrderSync.NothingSelected"] = "No orders selected.",
            ["Bexio.OrderSync.QueueSucceeded"] = "{0} queued, {1} skipped.",
            ["Bexio.OrderSync.QueueMissingSucceeded"] = "{0} queued, {1} already known.",
            ["Bexio.OrderSync.InvalidDateRange"] = "Invalid date range.",
            ["Bexio.SyncComment.All"] = "All",
            ["Bexio.SyncComment.RetryNothingSelected"] = "No rows selected.",
            ["Bexio.SyncComment.RetrySucceeded"] = "{0} queued, {1} skipped."
        })
            resources[key] = text;

        return resources;
    }

    /// <summary>
    /// Writes the whole dictionary in one call. Under the add-or-update contract, keys already
    /// present get these English texts again, so texts edited in the admin are replaced.
    /// </summary>
    public static async Task InstallAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>Removes the keys under the prefix and every key InstallAsync adds</summary>
    public static async Task UnInstallAsync(string prefix)
    {
        // The prefix is deleted first. The loop below then removes the keys that InstallAsync
        // wrote outside it, such as those under "Bexio.OrderSync." or "Plugins.MelveVo.".
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        await localizationService.DeleteLocaleResourcesAsync(prefix);
        // GetResources is called again instead of using a stored list, so uninstall removes
        // exactly the keys the install code adds. Each key is passed as a prefix, so longer keys
        // beginning with it, such as its ".Hint", match as well.
        foreach (var key in GetResources().Keys)
            await localizationService.DeleteLocaleResourcesAsync(key);
    }

    /// <summary>
    /// Runs the same write as install, so every key is added if absent and reset to its English
    /// text if present.
    /// </summary>
    public static async Task UpdateAsync(bool updateStarted)
    {
        await InstallAsync();
    }
}

/*
 * Emails the customer that a bexio invoice is ready, attaching the given PDF. It resolves the
 * store's message template, the recipient, a language and an email account. It then builds the
 * standard store, order and customer tokens plus the invoice number, total and network link, and
 * hands the message to the workflow message service. The result is an error text with a retryable
 * flag, and success returns no error.
 */
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Messages;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    public async Task<(string Error, bool Retryable)> SendInvoiceReadyNotificationAsync(Order order, BexioOrderSync record, string pdfPath, string fileName)
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);

        var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(BexioAccountingDefaults.InvoiceEmailTemplateName, order.StoreId);
        var messageTemplate = templates.FirstOrDefault();
        // A missing or inactive template is marked retryable, while an unresolved recipient
        // address below is not.
        if (messageTemplate == null)
            return ("Message template not found", true);

        if (!messageTemplate.IsActive)
            return ("Message template is not active", true);

        var (toEmail, toName) = await GetCustomerEmailAsync(order);
        if (string.IsNullOrWhiteSpace(toEmail))
            return ("Recipient email could not be resolved", false);

        var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
        // An unknown or unpublished customer language falls back to the store's first language,
        // and with none, language ID 0 is used.
        if (language == null || !language.Published)
            language = (await _languageService.GetAllLanguagesAsync(storeId: order.StoreId)).FirstOrDefault();
        var languageId = language?.Id ?? 0;

        var emailAccountId = await _localizationService.GetLocalizedAsync(messageTemplate, mt => mt.EmailAccountId, languageId);
        var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(emailAccountId);
        // The email account falls back from the template's localized account to the default
        // account, then to any account at all.
        emailAccount ??= await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);
        emailAccount ??= (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();
        if (emailAccount == null)
            return ("No available email account to send notification", true);

        var tokens = new List<Token>();
        await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount, languageId);
        await _messageTokenProvider.AddOrderTokensAsync(tokens, order, languageId, 0);
        await _messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);

        tokens.Add(new Token(BexioAccountingDefaults.Tokens.InvoiceNumber, record.InvoiceNumber ?? string.Empty));
        // Formatted with two decimals in the current culture, e.g. 1234.5 and CHF give '1,234.50
        // CHF' under an English culture. A missing currency code leaves no trailing space.
        tokens.Add(new Token(BexioAccountingDefaults.Tokens.InvoiceTotal, $"{record.InvoiceTotal:N2} {record.CurrencyCode}".Trim()));
        tokens.Add(new Token(BexioAccountingDefaults.Tokens.NetworkLink, record.NetworkLink ?? string.Empty));

        await _workflowMessageService.SendNotificationAsync(
            messageTemplate, emailAccount, languageId, tokens, toEmail, toName, pdfPath, fileName);

        // A null error with a false flag signals success.
        return (null, false);
    }
}

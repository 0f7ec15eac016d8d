// Stand-in for nopCommerce: Nop.Services.Messages (templates, email accounts, tokens, queued emails, notifications).
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public partial class MessageTemplateService : IMessageTemplateService
{
    private readonly IRepository<MessageTemplate> _messageTemplateRepository;

    public MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository)
    {
        _messageTemplateRepository = messageTemplateRepository;
    }

    /// <summary>Templates are not limited to stores here: the store filters nothing</summary>
    public virtual async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null) =>
        await _messageTemplateRepository.GetAllAsync(query => query.Where(template => template.Name == messageTemplateName).OrderBy(template => template.Id));

    public virtual async Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => await _messageTemplateRepository.InsertAsync(messageTemplate);

    public virtual async Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => await _messageTemplateRepository.DeleteAsync(messageTemplate);
}

public partial class EmailAccountService : IEmailAccountService
{
    private readonly IRepository<EmailAccount> _emailAccountRepository;

    public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
    {
        _emailAccountRepository = emailAccountRepository;
    }

    public virtual async Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => await _emailAccountRepository.GetByIdAsync(emailAccountId);

    public virtual async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
        await _emailAccountRepository.GetAllAsync(query => query.OrderBy(account => account.Id));
}

/// <summary>Tokens (%Key% in templates) from the entities, with nopCommerce's names</summary>
public partial class MessageTokenProvider : IMessageTokenProvider
{
    private readonly IRepository<Customer> _customerRepository;

    public MessageTokenProvider(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    protected static string FullName(string firstName, string lastName) => $"{firstName} {lastName}".Trim();

    public virtual Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
    {
        // Only three of nopCommerce's store tokens are added here, and the store name is not
        // localized for languageId as nopCommerce does.
        tokens.Add(new Token("Store.Name", store?.Name));
        tokens.Add(new Token("Store.URL", store?.Url));
        tokens.Add(new Token("Store.Email", emailAccount?.Email));
        return Task.CompletedTask;
    }

    public virtual Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0)
    {
        // Only these three order tokens exist here. CreatedOn is the UTC date in invariant short
        // format, and the total is an invariant N2 number followed by the currency code, whereas
        // nopCommerce uses the customer's time and its localized date and price formatting.
        tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
        tokens.Add(new Token("Order.CreatedOn", order.CreatedOnUtc.ToString("d", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.OrderTotal", $"{(order.OrderTotal * order.CurrencyRate).ToString("N2", CultureInfo.InvariantCulture)} {order.CustomerCurrencyCode}".Trim()));
        return Task.CompletedTask;
    }

    public virtual async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
    {
        var customer = await _customerRepository.GetByIdAsync(customerId) ?? new Customer();

        tokens.Add(new Token("Customer.Email", customer.Email));
        tokens.Add(new Token("Customer.Username", customer.Username));
        tokens.Add(new Token("Customer.FullName", FullName(customer.FirstName, customer.LastName)));
    }
}

/// <summary>Fills the template (localized subject and body) with the tokens and queues the email (a QueuedEmail row, not sent by the stand-in)</summary>
public partial class WorkflowMessageService : IWorkflowMessageService
{
    private readonly ILocalizationService _localizationService;
    private readonly IRepository<QueuedEmail> _queuedEmailRepository;

    public WorkflowMessageService(ILocalizationService localizationService, IRepository<QueuedEmail> queuedEmailRepository)
    {
        _localizationService = localizationService;
        _queuedEmailRepository = queuedEmailRepository;
    }

    /// <summary>Replaces each %Key% with the token's value (HTML-encoded in the body)</summary>
    public static string ReplaceTokens(string template, IEnumerable<Token> tokens, bool htmlEncode) =>
        tokens.Aggregate(template ?? string.Empty, (text, token) => text.Replace($"%{token.Key}%",
            htmlEncode ? WebUtility.HtmlEncode(token.Value?.ToString() ?? string.Empty) : token.Value?.ToString() ?? string.Empty));

    public virtual async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
        string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null)
    {
        ArgumentNullException.ThrowIfNull(messageTemplate);
        ArgumentNullException.ThrowIfNull(emailAccount);

        var subject = await _localizationService.GetLocalizedAsync(messageTemplate, template => template.Subject, languageId);
        var body = await _localizationService.GetLocalizedAsync(messageTemplate, template => template.Body, languageId);

        // Every token value in the body is HTML-encoded, whereas nopCommerce's tokenizer leaves
        // tokens marked NeverHtmlEncoded as they are. The template's BCC address and send delay
        // are not copied onto the queued email as they are in nopCommerce.
        var email = new QueuedEmail
        {
            From = emailAccount.Email,
            FromName = emailAccount.DisplayName,
            To = toEmailAddress,
            ToName = toName,
            Subject = ReplaceTokens(subject, tokens, false),
            Body = ReplaceTokens(body, tokens, true),
            AttachmentFilePath = attachmentFilePath,
            AttachmentFileName = attachmentFileName,
            EmailAccountId = emailAccount.Id,
            CreatedOnUtc = DateTime.UtcNow
        };
        await _queuedEmailRepository.InsertAsync(email);

        return email.Id;
    }
}

public enum NotifyType { Success, Error, Warning }

public partial class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; } = true;
}

/// <summary>
/// Notifications are kept in TempData (key "NotificationList", a JSON list of NotifyData) as nopCommerce does, so they show on the
/// page of this request or, after a redirect, of the next one; the layout reads them with <see cref="GetNotifications"/>.
/// Outside a request (start-up, tasks) there is nowhere to show them and they are dropped.
/// </summary>
public partial class NotificationService : INotificationService
{
    public const string NotificationListKey = "NotificationList";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ILogger logger, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    /// <summary>Takes the notifications kept for display (they are removed from TempData at the end of the request)</summary>
    public static IList<NotifyData> GetNotifications(ITempDataDictionary tempData) =>
        tempData[NotificationListKey] is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode = true)
    {
        if (_httpContextAccessor.HttpContext is not { } context)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData.Peek(NotificationListKey) is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[NotificationListKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);

    public virtual async Task ErrorNotificationAsync(Exception exception)
    {
        if (exception == null)
            return;

        // nopCommerce walks down to the innermost exception before it shows and logs the message;
        // this stub uses the outer exception's message.
        await _logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}

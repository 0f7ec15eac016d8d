using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents Bexio accounting service
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Methods

    /// <summary>
    /// Gets Bexio accounting units
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Unit options and error</returns>
    public virtual async Task<(IList<BexioIdName>, string)> GetUnitsAsync(BexioAccountingSettings settings, int storeId)
    {
        var (options, error, _) = await GetCachedListAsync(settings, storeId, BexioCacheKeys.UnitsCacheKey,
            connection => _bexioHttpClient.GetUnitsAsync(connection));
        return (options, error);
    }

    /// <summary>
    /// Gets Bexio accounting payment types
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Payment type options and error</returns>
    public virtual async Task<(IList<BexioIdName>, string)> GetPaymentTypesAsync(BexioAccountingSettings settings, int storeId)
    {
        var (options, error, _) = await GetCachedListAsync(settings, storeId, BexioCacheKeys.PaymentTypesCacheKey,
            connection => _bexioHttpClient.GetPaymentTypesAsync(connection));
        return (options, error);
    }

    /// <summary>
    /// Clears Bexio accounting caches
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(BexioCacheKeys.BexioPrefix);
    }

    /// <summary>
    /// Gets a safe PDF file name
    /// </summary>
    /// <param name="prefix">File name prefix</param>
    /// <param name="number">External order number</param>
    /// <param name="orderId">Order identifier</param>
    /// <returns>PDF file name</returns>
    protected static string GetPdfFileName(string prefix, string number, int orderId)
    {
        var safeName = $"{prefix}_{(string.IsNullOrWhiteSpace(number) ? orderId.ToString() : number.Trim())}"
            .Split(Path.GetInvalidFileNameChars());
        return $"{string.Concat(safeName)}.pdf";
    }

    /// <summary>
    /// Gets the local PDF path for Bexio document
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="documentId">Bexio document identifier</param>
    /// <param name="fileName">File name</param>
    /// <returns>Local PDF path</returns>
    protected virtual string GetPdfPath(BexioConnection connection, int documentId, string fileName)
    {
        var rootPath = _fileProvider.MapPath(BexioAccountingDefaults.DocumentsFolder);
        if (!_fileProvider.DirectoryExists(rootPath))
            _fileProvider.CreateDirectory(rootPath);

        var companyFolder = string.Concat((connection.CompanyId ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
        return _fileProvider.Combine(rootPath, $"{companyFolder}_{documentId}_{fileName}");
    }

    /// <summary>
    /// Gets the document language for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <returns>Language code</returns>
    protected virtual async Task<string> GetOrderDocumentLanguageAsync(Order order, BexioAccountingSettings settings)
    {
        if (order == null)
            return BexioDocumentTexts.LanguageEnglish;

        return await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);
    }

    /// <summary>
    /// Gets the PDF content from local cache or Bexio
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="documentId">Bexio document identifier</param>
    /// <param name="fileName">File name</param>
    /// <param name="isDraft">Indicates whether the document is a draft</param>
    /// <returns>PDF content, local path, file name, load error, connection problem flag and retry time</returns>
    protected virtual async Task<(byte[], string, string, string, bool, DateTime?)> GetDocumentPdfAsync(BexioConnection connection, int documentId, string fileName, bool isDraft)
    {
        var path = GetPdfPath(connection, documentId, fileName);
        if (!isDraft && _fileProvider.FileExists(path))
        {
            var content = await _fileProvider.ReadAllBytesAsync(path);
            return (content, path, fileName, null, false, null);
        }

        var response = await _bexioHttpClient.GetInvoicePdfAsync(connection, documentId);
        if (!response.IsSuccess || string.IsNullOrWhiteSpace(response.Data?.Content))
            return (null, null, fileName, response.Error ?? "The PDF content is empty.", response.IsConnectionProblem, response.RetryAtUtc);

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(response.Data.Content.Trim());
        }
        catch (FormatException exception)
        {
            return (null, null, fileName, $"The PDF content could not be decoded. {exception.Message}", false, null);
        }

        await _fileProvider.WriteAllBytesAsync(path, bytes);
        return (bytes, path, fileName, null, false, null);
    }

    /// <summary>
    /// Marks Bexio document as failed
    /// </summary>
    /// <param name="record">Synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="error">Error message</param>
    /// <param name="details">Log details</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task FailDocumentAsync(BexioOrderSync record, Order order, BexioAccountingSettings settings, string error, string details, bool retryable = true)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "Unknown Bexio error.";

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var failed = RegisterFailedAttempt(record, settings, error, retryable);
        record.DocumentStatus = failed
            ? BexioDocumentStatus.Failed
            : BexioDocumentStatus.RetryRequired;
        await _bexioOrderSyncService.UpdateAsync(record);

        await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.DocumentSending, BexioLogLevel.Error,
            $"Bexio document failed for invoice {record.InvoiceNumber}, order {GetOrderNumber(order, record)}, attempt {record.Attempts} of {maxAttempts}. {error}",
            details, record.OrderId);
    }

    /// <summary>
    /// Gets customer email address
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Email address</returns>
    protected virtual async Task<(string Email, string Name)> GetCustomerEmailAsync(Order order)
    {
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var email = billingAddress?.Email;
        if (string.IsNullOrWhiteSpace(email))
            email = (await _customerService.GetCustomerByIdAsync(order.CustomerId))?.Email;

        return (email?.Trim(), $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim());
    }

    /// <summary>
    /// Formats configured Bexio email texts for an order.
    /// </summary>
    /// <param name="template">Template</param>
    /// <param name="record">Synchronization record</param>
    /// <param name="order">Order</param>
    /// <returns>Formatted text</returns>
    protected virtual async Task<string> FormatBexioSendTextAsync(string template, BexioOrderSync record, Order order)
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        var customerEmail = (await GetCustomerEmailAsync(order)).Email ?? string.Empty;

        return (template ?? string.Empty)
            .Replace("{{Document.InvoiceNumber}}", record.InvoiceNumber ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{{Order.OrderNumber}}", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{{Store.Name}}", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{{Customer.Email}}", customerEmail, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{{Document.Type}}", "invoice")
            .Trim();
    }

    /// <summary>
    /// Sends an open invoice with Bexio's own mail and PDF attachment.
    /// </summary>
    /// <param name="record">Synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="connection">Connection</param>
    /// <returns>Error, retry flag, details, connection problem flag and retry time</returns>
    protected virtual async Task<(string, bool, string, bool, DateTime?)> SendWithBexioAsync(BexioOrderSync record, Order order, BexioAccountingSettings settings, BexioConnection connection)
    {
        var email = (await GetCustomerEmailAsync(order)).Email;
        if (string.IsNullOrWhiteSpace(email))
            return ("The customer email address is empty.", false, null, false, null);

        var language = await GetOrderDocumentLanguageAsync(order, settings);
        var subject = await FormatBexioSendTextAsync(string.IsNullOrWhiteSpace(settings.BexioSendSubject)
            ? BexioDocumentTexts.Get(language, BexioDocumentTexts.BexioSendSubject)
            : settings.BexioSendSubject, record, order);
        var messageTemplate = string.IsNullOrWhiteSpace(settings.BexioSendMessage)
            ? BexioDocumentTexts.Get(language, BexioDocumentTexts.BexioSendMessage)
            : settings.BexioSendMessage;
        var message = await FormatBexioSendTextAsync(messageTemplate, record, order);
        if (!messageTemplate.Contains("{{Document.InvoiceNumber}}", StringComparison.InvariantCultureIgnoreCase))
            message += $"{Environment.NewLine}{Environment.NewLine}Invoice attached.";

        var result = await _bexioHttpClient.SendInvoiceAsync(connection, record.InvoiceId, new BexioSendRequest
        {
            RecipientEmail = email,
            Subject = CommonHelper.EnsureMaximumLength(subject, 255),
            Message = message,
            MarkAsOpen = true,
            AttachPdf = true
        });

        return result.IsSuccess
            ? (null, false, result.FormatDetails(), false, null)
            : (result.Error ?? "The Bexio email could not be sent.", !result.IsValidationError, result.FormatDetails(), result.IsConnectionProblem, result.RetryAtUtc);
    }

    #endregion
}

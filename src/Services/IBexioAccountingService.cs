using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Bexio accounting service
/// </summary>
public interface IBexioAccountingService
{
    #region Settings

    /// <summary>
    /// Whether the plugin is enabled and configured for the store
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True when the plugin is enabled and complete</returns>
    Task<bool> IsEnabledAndConfiguredAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Whether the plugin is connected for the store
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True when the plugin is connected</returns>
    Task<bool> IsConnectedAsync(BexioAccountingSettings settings, int storeId);

    #endregion

    #region Authentication

    /// <summary>
    /// Whether the store has Client ID and Client secret
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True when the credentials are available</returns>
    Task<bool> HasCredentialsAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Whether a refresh token is stored for the store
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True when a refresh token is stored</returns>
    Task<bool> HasRefreshTokenAsync(int storeId);

    /// <summary>
    /// Create a connection using the stored tokens
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Connection</returns>
    Task<BexioConnection> CreateConnectionAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Build the redirect URI for the store
    /// </summary>
    /// <param name="store">Store</param>
    /// <returns>Redirect URI</returns>
    string GetRedirectUri(Store store);

    /// <summary>
    /// Exchange the authorization code for tokens and check the connection
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <param name="store">Store</param>
    /// <param name="code">Authorization code</param>
    /// <returns>Success flag and a message</returns>
    Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code);

    #endregion

    #region Connection

    /// <summary>
    /// Test the connection and load the company profile and user
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <returns>Profile, user and a message</returns>
    Task<(BexioCompanyProfile Profile, BexioUser User, string Message)> TestConnectionAsync(int storeScope);

    /// <summary>
    /// Disconnect the store
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <returns>Success flag and a message</returns>
    Task<(bool Success, string Message)> DisconnectAsync(int storeScope);

    #endregion

    #region Cached read calls

    /// <summary>
    /// Get a single contact
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="contactId">Contact identifier</param>
    /// <returns>Contact and a message</returns>
    Task<(BexioContact Contact, string Message)> GetContactAsync(BexioAccountingSettings settings, int storeId, int contactId);

    /// <summary>
    /// Get sales taxes
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="date">Date</param>
    /// <returns>Taxes and a message</returns>
    Task<(IList<BexioTax> Taxes, string Message)> GetSalesTaxesAsync(BexioAccountingSettings settings, int storeId, DateTime? date = null);

    /// <summary>
    /// Get the country code of the Bexio company
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Country code</returns>
    Task<string> GetCompanyCountryCodeAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Get the account chart
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Accounts and a message</returns>
    Task<(IList<BexioAccount> Accounts, string Message)> GetAccountsAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Get the bank accounts
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Bank accounts and a message</returns>
    Task<(IList<BexioBankAccount> BankAccounts, string Message)> GetBankAccountsAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Get all currencies
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Currencies and a message</returns>
    Task<(IList<BexioCurrency> Currencies, string Message)> GetCurrenciesAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Get all units
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Units and a message</returns>
    Task<(IList<BexioIdName> Units, string Message)> GetUnitsAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Get all payment types
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Payment types and a message</returns>
    Task<(IList<BexioIdName> PaymentTypes, string Message)> GetPaymentTypesAsync(BexioAccountingSettings settings, int storeId);

    /// <summary>
    /// Clear the cached data
    /// </summary>
    Task ClearCacheAsync();

    #endregion

    #region Bexio - accounting

    /// <summary>
    /// Export orders
    /// </summary>
    /// <param name="storeId">Store identifier. Null to export for all stores</param>
    /// <param name="waitForRun">Whether a run in progress should be waited for</param>
    /// <returns>Run result</returns>
    Task<BexioRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

    /// <summary>
    /// Export a single order manually
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Synchronization and the outcome</returns>
    Task<(BexioOrderSync Record, BexioUploadResult Result)> ExportOrderManuallyAsync(int orderId);

    /// <summary>
    /// Queue orders for export
    /// </summary>
    /// <param name="orderIds">Order identifiers</param>
    /// <param name="source">Where the request comes from</param>
    /// <returns>Two counts</returns>
    Task<(int Queued, int NotFound)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

    /// <summary>
    /// Queue missing orders
    /// </summary>
    /// <param name="storeId">Store identifier. Null for all stores</param>
    /// <param name="createdFromUtc">Orders created from</param>
    /// <param name="createdToUtc">Orders created up to</param>
    /// <returns>Two counts</returns>
    Task<(int Queued, int Completed)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc);

    /// <summary>
    /// Refresh the status of a single order manually
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Synchronization and a message</returns>
    Task<(BexioOrderSync Record, string Message)> RefreshStatusManuallyAsync(int orderId);

    #endregion

    #region Order lifecycle

    /// <summary>
    /// An order was placed
    /// </summary>
    /// <param name="order">Order</param>
    Task HandleOrderPlacedAsync(Order order);

    /// <summary>
    /// An order was marked as paid
    /// </summary>
    /// <param name="order">Order</param>
    Task HandleOrderPaidAsync(Order order);

    /// <summary>
    /// An order was shipped
    /// </summary>
    /// <param name="order">Order</param>
    Task HandleOrderShippedAsync(Order order);

    /// <summary>
    /// An order was completed
    /// </summary>
    /// <param name="order">Order</param>
    Task HandleOrderCompletedAsync(Order order);

    /// <summary>
    /// Register the Bexio payment of a single order manually
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Synchronization and a message</returns>
    Task<(BexioOrderSync Record, string Message)> CreatePaymentManuallyAsync(int orderId);

    /// <summary>
    /// Send a single refund manually
    /// </summary>
    /// <param name="refundId">Refund synchronization identifier</param>
    /// <returns>Refund synchronization and a message</returns>
    Task<(BexioRefundSync Record, string Message)> SendRefundManuallyAsync(int refundId);

    #endregion

    #region Refunds and cancellations

    /// <summary>
    /// An order was refunded
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="amount">Refunded amount</param>
    Task HandleOrderRefundedAsync(Order order, decimal amount);

    /// <summary>
    /// An order was cancelled
    /// </summary>
    /// <param name="order">Order</param>
    Task HandleOrderCancelledAsync(Order order);

    #endregion

    #region Documents

    /// <summary>
    /// Get an invoice PDF
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Content, file name and a message</returns>
    Task<(byte[] Stream, string FileName, string Message)> GetInvoicePdfAsync(int orderId);

    /// <summary>
    /// Get a credit invoice PDF
    /// </summary>
    /// <param name="refundId">Refund synchronization identifier</param>
    /// <returns>Content, file name and a message</returns>
    Task<(byte[] Stream, string FileName, string Message)> GetCreditInvoicePdfAsync(int refundId);

    /// <summary>
    /// Send a document manually
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Synchronization and a message</returns>
    Task<(BexioOrderSync Record, string Message)> SendDocumentManuallyAsync(int orderId);

    /// <summary>
    /// Delete old document files
    /// </summary>
    void DeleteOldDocumentFiles();

    #endregion
}

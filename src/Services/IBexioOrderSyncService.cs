using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Bexio order synchronization service
/// </summary>
public interface IBexioOrderSyncService
{
    #region Invoice synchronization

    /// <summary>
    /// Get the synchronization of an order
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Synchronization</returns>
    Task<BexioOrderSync> GetByOrderIdAsync(int orderId);

    /// <summary>
    /// Get the synchronizations of orders
    /// </summary>
    /// <param name="orderIds">Order identifiers</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetByOrderIdsAsync(int[] orderIds);

    /// <summary>
    /// Get the synchronizations by a list of Bexio invoice identifiers
    /// </summary>
    /// <param name="invoiceIds">Bexio invoice identifiers</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetByInvoiceIdsAsync(int[] invoiceIds);

    /// <summary>
    /// Get a synchronization by identifier
    /// </summary>
    /// <param name="id">Synchronization identifier</param>
    /// <returns>Synchronization</returns>
    Task<BexioOrderSync> GetByIdAsync(int id);

    /// <summary>
    /// Update the synchronization
    /// </summary>
    /// <param name="record">Synchronization</param>
    Task UpdateAsync(BexioOrderSync record);

    /// <summary>
    /// Search synchronizations
    /// </summary>
    Task<IPagedList<BexioOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
        int? paymentStatusId = null, int? orderId = null, string invoiceText = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Get synchronizations which are due for processing
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="utcNow">Current UTC date</param>
    /// <param name="batchSize">Maximum count</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>
    /// Get synchronizations to be paid
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="utcNow">Current UTC date</param>
    /// <param name="maxAttempts">Maximum attempts</param>
    /// <param name="batchSize">Maximum count</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int maxAttempts, int batchSize);

    /// <summary>
    /// Get synchronizations whose document is due
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="utcNow">Current UTC date</param>
    /// <param name="batchSize">Maximum count</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>
    /// Get synchronizations which should be checked for a status change
    /// </summary>
    Task<IList<BexioOrderSync>> GetDueStatusChecksAsync(int storeId, int batchSize);

    /// <summary>
    /// Get synchronizations paid in Bexio but not marked paid in nopCommerce
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="paidFromUtc">Payments confirmed from</param>
    /// <param name="batchSize">Maximum count</param>
    /// <returns>Synchronizations</returns>
    Task<IList<BexioOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize);

    /// <summary>
    /// Get or create a synchronization for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="initialStatus">Initial status for a new record</param>
    /// <param name="source">Creation source for a new record</param>
    /// <returns>Synchronization</returns>
    Task<BexioOrderSync> GetOrCreateAsync(Order order, BexioSyncStatus initialStatus, UploadSource source);

    #endregion

    #region Refund synchronization

    /// <summary>
    /// Get the refund synchronizations of an order
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Refund synchronizations</returns>
    Task<IList<BexioRefundSync>> GetRefundsByOrderIdAsync(int orderId);

    /// <summary>
    /// Get the refund synchronizations of orders
    /// </summary>
    /// <param name="orderIds">Order identifiers</param>
    /// <returns>Refund synchronizations</returns>
    Task<IList<BexioRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);

    /// <summary>
    /// Get refund synchronizations by a list of Bexio credit invoice identifiers
    /// </summary>
    /// <param name="creditInvoiceIds">Bexio credit invoice identifiers</param>
    /// <returns>Refund synchronizations</returns>
    Task<IList<BexioRefundSync>> GetRefundsByCreditInvoiceIdsAsync(int[] creditInvoiceIds);

    /// <summary>
    /// Get a refund synchronization by identifier
    /// </summary>
    /// <param name="id">Refund synchronization identifier</param>
    /// <returns>Refund synchronization</returns>
    Task<BexioRefundSync> GetRefundByIdAsync(int id);

    /// <summary>
    /// Insert a refund synchronization
    /// </summary>
    /// <param name="refund">Refund</param>
    Task InsertRefundAsync(BexioRefundSync refund);

    /// <summary>
    /// Update a refund synchronization
    /// </summary>
    /// <param name="refund">Refund</param>
    Task UpdateRefundAsync(BexioRefundSync refund);

    /// <summary>
    /// Get refunds which are due for processing
    /// </summary>
    Task<IList<BexioRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>
    /// Get refunds which should be checked for a status change
    /// </summary>
    Task<IList<BexioRefundSync>> GetDueCreditStatusChecksAsync(int storeId, int batchSize);

    #endregion
}

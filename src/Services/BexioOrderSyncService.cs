/*
 * Reads and writes the sync records of order invoices and refunds. Besides single lookups and
 * admin search, it offers due queries for each background step: uploads, payments, documents,
 * status checks, marking paid and refunds. Each due query filters by store, skips records whose
 * next attempt lies in the future where a time is given, orders the rest by time and then by id,
 * and takes at most batchSize records. Both update methods stamp UpdatedOnUtc before saving.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the service to manage the Bexio order and refund synchronization records
/// </summary>
public class BexioOrderSyncService : IBexioOrderSyncService
{
    #region Fields

    /// <summary>
    /// Paid, cancelled and marked-for-deletion invoices can no longer change status, so both
    /// status-check queries exclude them.
    /// </summary>
    private static readonly int[] _finalInvoiceStatusIds =
        [(int)BexioInvoiceStatus.Paid, (int)BexioInvoiceStatus.Cancelled, (int)BexioInvoiceStatus.MarkedForDeletion];

    private readonly IRepository<BexioOrderSync> _orderSyncRepository;
    private readonly IRepository<BexioRefundSync> _refundSyncRepository;
    private readonly IRepository<Order> _orderRepository;

    #endregion

    #region Ctor

    public BexioOrderSyncService(IRepository<BexioOrderSync> orderSyncRepository,
        IRepository<BexioRefundSync> refundSyncRepository,
        IRepository<Order> orderRepository)
    {
        _orderSyncRepository = orderSyncRepository;
        _refundSyncRepository = refundSyncRepository;
        _orderRepository = orderRepository;
    }

    #endregion

    #region Invoice synchronization

    public virtual async Task<BexioOrderSync> GetByOrderIdAsync(int orderId)
    {
        // Returns the first record for the order, or null when there is none.
        return await _orderSyncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    public virtual async Task<IList<BexioOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        return await _orderSyncRepository.Table.Where(record => orderIds.Contains(record.OrderId)).ToListAsync();
    }

    public virtual async Task<IList<BexioOrderSync>> GetByInvoiceIdsAsync(int[] invoiceIds)
    {
        return await _orderSyncRepository.Table.Where(record => invoiceIds.Contains(record.InvoiceId)).ToListAsync();
    }

    public virtual async Task<BexioOrderSync> GetByIdAsync(int id)
    {
        return id == 0 ? null : await _orderSyncRepository.GetByIdAsync(id);
    }

    public virtual async Task UpdateAsync(BexioOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Stamped on every update.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncRepository.UpdateAsync(record, false);
    }

    public virtual async Task<IPagedList<BexioOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
        int? paymentStatusId = null, int? orderId = null, string invoiceText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _orderSyncRepository.Table;
        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);
        if (statusId.HasValue)
            query = query.Where(record => record.StatusId == statusId.Value);
        if (paymentStatusId.HasValue)
            query = query.Where(record => record.PaymentStatusId == paymentStatusId.Value);
        if (orderId.HasValue)
            query = query.Where(record => record.OrderId == orderId.Value);
        // The trimmed text is matched as a substring of the invoice number.
        if (!string.IsNullOrWhiteSpace(invoiceText))
            query = query.Where(record => record.InvoiceNumber.Contains(invoiceText.Trim()));

        // Newest record first, ordered by id.
        return await query.OrderByDescending(record => record.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the queued uploads: pending or waiting for a retry, and whose postponement has passed
    /// </summary>
    public virtual async Task<IList<BexioOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Pending and retry-pending records both count as due. A null next attempt means due at
        // once.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                (record.StatusId == (int)BexioSyncStatus.Pending || record.StatusId == (int)BexioSyncStatus.RetryPending) &&
                (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.NextAttemptOnUtc).ThenBy(record => record.Id)
            .Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets the uploaded open invoices of paid orders without a Bexio payment, within the attempt limit and whose postponement has passed
    /// </summary>
    public virtual async Task<IList<BexioOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int maxAttempts, int batchSize)
    {
        // The join with the shop's orders restricts this to orders that are paid or partially
        // refunded. PaymentId 0 means no Bexio payment is stored yet. For example, a maxAttempts
        // of 5 admits records with 0 to 4 payment attempts.
        return await (from record in _orderSyncRepository.Table
                      join order in _orderRepository.Table on record.OrderId equals order.Id
                      where record.StoreId == storeId && record.StatusId == (int)BexioSyncStatus.Uploaded &&
                            record.InvoiceId > 0 && record.PaymentId == 0 && record.PaymentAttempts < maxAttempts &&
                            (record.PaymentStatusId == (int)BexioPaymentStatus.Open || record.PaymentStatusId == (int)BexioPaymentStatus.Partial) &&
                            (record.PaymentNextAttemptOnUtc == null || record.PaymentNextAttemptOnUtc <= utcNow) &&
                            (order.PaymentStatusId == (int)PaymentStatus.Paid || order.PaymentStatusId == (int)PaymentStatus.PartiallyRefunded)
                      orderby record.PaymentNextAttemptOnUtc, record.Id
                      select record)
            .Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets the uploaded invoices whose document is to be sent (again), except drafts and cancelled or deleted invoices
    /// </summary>
    public virtual async Task<IList<BexioOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Only records whose document is pending, snapshot-stored or needs a retry qualify.
        // Drafts, cancelled invoices and those marked for deletion are left out.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId && record.StatusId == (int)BexioSyncStatus.Uploaded && record.InvoiceId > 0 &&
                (record.DocumentStatusId == (int)BexioDocumentStatus.Pending ||
                 record.DocumentStatusId == (int)BexioDocumentStatus.SnapshotStored ||
                 record.DocumentStatusId == (int)BexioDocumentStatus.RetryRequired) &&
                record.InvoiceStatusId != (int)BexioInvoiceStatus.Draft &&
                record.InvoiceStatusId != (int)BexioInvoiceStatus.Cancelled &&
                record.InvoiceStatusId != (int)BexioInvoiceStatus.MarkedForDeletion &&
                (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.NextAttemptOnUtc).ThenBy(record => record.Id)
            .Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets the uploaded invoices whose Bexio status may still change, least recently checked first
    /// </summary>
    public virtual async Task<IList<BexioOrderSync>> GetDueStatusChecksAsync(int storeId, int batchSize)
    {
        // Has no time filter, so whenever a non-final invoice exists, a batch is returned. The
        // least recently checked records come first.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId && record.StatusId == (int)BexioSyncStatus.Uploaded &&
                record.InvoiceId > 0 && !_finalInvoiceStatusIds.Contains(record.InvoiceStatusId))
            .OrderBy(record => record.StatusCheckedOnUtc).ThenBy(record => record.Id)
            .Take(batchSize).ToListAsync();
    }

    public virtual async Task<IList<BexioOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize)
    {
        // Unlike the other due queries, this one ignores the sync status. It only needs a Bexio
        // payment status of Paid, no mark-paid time, and a paid time at or after paidFromUtc.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId && record.InvoiceId > 0 &&
                record.PaymentStatusId == (int)BexioPaymentStatus.Paid && record.MarkedPaidOnUtc == null &&
                record.PaidOnUtc >= paidFromUtc)
            .OrderBy(record => record.PaidOnUtc).ThenBy(record => record.Id)
            .Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// An existing record is returned unchanged, so initialStatus and source apply only to a newly
    /// created record.
    /// </summary>
    public virtual async Task<BexioOrderSync> GetOrCreateAsync(Order order, BexioSyncStatus initialStatus, UploadSource source)
    {
        ArgumentNullException.ThrowIfNull(order);

        var record = await GetByOrderIdAsync(order.Id);
        if (record is not null)
            return record;

        record = new BexioOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            LastSource = source,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await _orderSyncRepository.InsertAsync(record, false);

        return record;
    }

    #endregion

    #region Refund synchronization

    public virtual async Task<IList<BexioRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        // Wraps the single id in an array and reuses the query for many orders.
        return await GetRefundsByOrderIdsAsync([orderId]);
    }

    public virtual async Task<IList<BexioRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        // Refunds are returned in id order.
        return await _refundSyncRepository.Table.Where(refund => orderIds.Contains(refund.OrderId))
            .OrderBy(refund => refund.Id).ToListAsync();
    }

    public virtual async Task<IList<BexioRefundSync>> GetRefundsByCreditInvoiceIdsAsync(int[] creditInvoiceIds)
    {
        return await _refundSyncRepository.Table.Where(refund => creditInvoiceIds.Contains(refund.CreditInvoiceId)).ToListAsync();
    }

    public virtual async Task<BexioRefundSync> GetRefundByIdAsync(int id)
    {
        return id == 0 ? null : await _refundSyncRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertRefundAsync(BexioRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        await _refundSyncRepository.InsertAsync(refund, false);
    }

    public virtual async Task UpdateRefundAsync(BexioRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundSyncRepository.UpdateAsync(refund, false);
    }

    /// <summary>
    /// Gets the pending or failed (retrying) refunds whose postponement has passed
    /// </summary>
    public virtual async Task<IList<BexioRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Failed refunds are retried along with pending ones once their next attempt has passed.
        return await _refundSyncRepository.Table
            .Where(refund => refund.StoreId == storeId &&
                (refund.StatusId == (int)BexioRefundStatus.Pending || refund.StatusId == (int)BexioRefundStatus.Failed) &&
                (refund.NextAttemptOnUtc == null || refund.NextAttemptOnUtc <= utcNow))
            .OrderBy(refund => refund.NextAttemptOnUtc).ThenBy(refund => refund.Id)
            .Take(batchSize).ToListAsync();
    }

    /// <summary>
    /// Gets the created credit invoices whose Bexio status may still change, least recently updated first
    /// </summary>
    public virtual async Task<IList<BexioRefundSync>> GetDueCreditStatusChecksAsync(int storeId, int batchSize)
    {
        // The oldest update comes first. Because UpdateRefundAsync stamps UpdatedOnUtc, a credit
        // that was just updated moves to the back of the queue.
        return await _refundSyncRepository.Table
            .Where(refund => refund.StoreId == storeId && refund.StatusId == (int)BexioRefundStatus.Created &&
                refund.CreditInvoiceId > 0 && !_finalInvoiceStatusIds.Contains(refund.CreditInvoiceStatusId))
            .OrderBy(refund => refund.UpdatedOnUtc).ThenBy(refund => refund.Id)
            .Take(batchSize).ToListAsync();
    }

    #endregion
}

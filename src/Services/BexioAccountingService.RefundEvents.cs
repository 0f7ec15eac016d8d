/*
 * Creates refund sync rows when an order is refunded or cancelled, and finds refunds that never
 * got a row. Each event handler checks the store settings and an uploaded invoice record, then
 * inserts a Pending row, and it logs any error instead of throwing. FindMissedRefundsAsync pages
 * through refunded or cancelled orders since a given date and compares each one with its rows
 * using GetMissedRefund. Any gap is stored as an Abandoned row, marked as needing a manual credit
 * note. Full and partial refunds are told apart the same way everywhere: a refund is full only
 * when no earlier non-void row exists and the amount reaches the order total within half a cent.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
	protected static (BexioRefundType RefundType, decimal Amount, string Reason)? GetMissedRefund(
		Order order,
		BexioOrderSync record,
		IList<BexioRefundSync> orderRefunds,
		bool cancellation) {
		if (cancellation) {
			// Any void or full row that is not Skipped already covers a cancellation; otherwise
			// the missing void is for the whole order total.
			if (orderRefunds.Any(refund => refund.RefundType == BexioRefundType.Void && refund.Status != BexioRefundStatus.Skipped) ||
				orderRefunds.Any(refund => refund.RefundType == BexioRefundType.Full && refund.Status != BexioRefundStatus.Skipped)) {
				return null;
			}

			return (BexioRefundType.Void, order.OrderTotal, "Sync: Missed order void");
		}

		// Rows of any status except Void count as documented. For example, 50 refunded with 30
		// documented leaves 20.00 missed.
		var documentedAmount = orderRefunds
			.Where(refund => refund.RefundType != BexioRefundType.Void)
			.Sum(refund => refund.Amount);
		var missedAmount = Math.Round(order.RefundedAmount - documentedAmount, 2, MidpointRounding.AwayFromZero);
		if (missedAmount <= 0M) {
			return null;
		}

		// With total 100, refunded 100 and no rows, the refund is Full; with an earlier row of 40,
		// the missed 60 is Partial.
		var isFull = !orderRefunds.Any(refund => refund.RefundType != BexioRefundType.Void) && missedAmount >= order.OrderTotal - 0.005M;
		return (isFull ? BexioRefundType.Full : BexioRefundType.Partial, missedAmount,
			"Sync: Missed refund (refunded " + order.RefundedAmount + ", missed " + missedAmount + ")");
	}

	protected virtual async Task AddMissedRefundAsync(Order order, BexioAccountingSettings settings,
		BexioRefundType refundType, decimal amount, string reason) {
		var now = DateTime.UtcNow;
		// The row is created as Abandoned, so it is never submitted automatically; its LastError
		// asks for a manual credit note.
		var refund = new BexioRefundSync {
			OrderId = order.Id,
			StoreId = order.StoreId,
			RefundType = refundType,
			Status = BexioRefundStatus.Abandoned,
			RefundMethod = BexioRefundMethod.None,
			Amount = Math.Round(amount, 4),
			LastError = CommonHelper.EnsureMaximumLength(reason + " Manual Bexio credit note required.", 4000),
			CreatedOnUtc = now,
			UpdatedOnUtc = now
		};
		await _bexioOrderSyncService.InsertRefundAsync(refund);
		await _bexioLogService.LogAsync(settings, order.StoreId, BexioLogType.CreditNote, BexioLogLevel.Warning,
			DescribeRefund(refund, order) + ". " + refund.LastError, orderId: order.Id);
		await AddOrderNoteAsync(order.Id, DescribeRefund(refund, order) + ". " + refund.LastError, false);
	}

	protected virtual async Task FindMissedRefundsAsync(Store store, BexioAccountingSettings settings, DateTime createdFromUtc) {
		// With both refund sync and void sync off, there is nothing to look for.
		if (!settings.SyncRefunds && !settings.VoidCancelledOrders) {
			return;
		}

		// One filter is used per enabled feature: payment status for refunds and order status for
		// cancellations. Later, a null payment filter marks the cancellation pass.
		var filters = new List<(List<int>? OrderStatusIds, List<int>? PaymentStatusIds)>();
		if (settings.SyncRefunds) {
			filters.Add((null, new List<int> { (int)PaymentStatus.PartiallyRefunded, (int)PaymentStatus.Refunded }));
		}

		if (settings.VoidCancelledOrders) {
			filters.Add((new List<int> { (int)OrderStatus.Cancelled }, null));
		}

		foreach (var (orderStatusIds, paymentStatusIds) in filters) {
			var pageIndex = 0;
			while (true) {
				var orders = await _orderService.SearchOrdersAsync(
					storeId: store.Id,
					createdFromUtc: createdFromUtc,
					osIds: orderStatusIds,
					psIds: paymentStatusIds,
					pageIndex: pageIndex,
					pageSize: BexioAccountingDefaults.ScanPageSize);
				var orderIds = orders.Select(order => order.Id).ToArray();
				// The sync records and refunds for the whole page are loaded in two calls instead
				// of once per order.
				var records = (await _bexioOrderSyncService.GetByOrderIdsAsync(orderIds)).ToDictionary(record => record.OrderId);
				var refunds = (await _bexioOrderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);
				foreach (var order in orders) {
					// Only orders with an uploaded invoice can receive a credit note.
					if (!records.TryGetValue(order.Id, out var record) || record.Status != BexioSyncStatus.Uploaded || record.InvoiceId <= 0) {
						continue;
					}

					var cancellation = paymentStatusIds == null;
				var missedRefund = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);
				if (missedRefund == null) {
					continue;
				}

				var orderNotes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
				// Orders with a note from the last ten minutes are left for a later scan.
				if (orderNotes.Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10))) {
					continue;
				}

				// The result is checked again against a fresh read of the order's refunds, so a
				// row added since the page was loaded is not inserted twice.
				var orderRefunds = await _bexioOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
				missedRefund = GetMissedRefund(order, record, orderRefunds, cancellation);
				if (missedRefund == null) {
					continue;
				}

				await AddMissedRefundAsync(order, settings, missedRefund.Value.RefundType, missedRefund.Value.Amount, missedRefund.Value.Reason);
			}

			// Paging continues until the search reports no next page.
			if (!orders.HasNextPage) {
				break;
			}

			pageIndex++;
		}
	}
	}

	public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount) {
		// A null order or a non-positive amount is ignored.
		if (order == null || amount <= 0M) {
			return;
		}

		try {
			var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
			if (!settings.Enabled || !settings.SyncRefunds) {
				return;
			}

			// A refund is Full only when it is the first non-void refund and covers the total
			// within half a cent.
			var fullRefund = !(await _bexioOrderSyncService.GetRefundsByOrderIdAsync(order.Id))
				.Where(refund => refund.RefundType != BexioRefundType.Void)
				.Any() && amount >= order.OrderTotal - 0.005M;
			var now = DateTime.UtcNow;
			await _bexioOrderSyncService.InsertRefundAsync(new BexioRefundSync {
				OrderId = order.Id,
				StoreId = order.StoreId,
				RefundType = fullRefund ? BexioRefundType.Full : BexioRefundType.Partial,
				Status = BexioRefundStatus.Pending,
				RefundMethod = BexioRefundMethod.None,
				Amount = Math.Round(amount, 4),
				CreatedOnUtc = now,
				UpdatedOnUtc = now
			});
		}
		catch (Exception exception) {
			// Errors are logged rather than rethrown, so a failed insert does not break the refund
			// that raised the event.
			await LogMessageAsync($"Order {order.Id} refund {amount} could not be queued for Bexio credit note: {exception.Message}");
			await _logger.ErrorAsync($"Bexio refund queueing failed for {amount} paid to order {order.CustomOrderNumber}.", exception);
		}
	}

	public virtual async Task HandleOrderCancelledAsync(Order order) {
		if (order == null) {
			return;
		}

		try {
			var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
			if (!settings.Enabled || !settings.VoidCancelledOrders) {
				return;
			}

			var record = await _bexioOrderSyncService.GetByOrderIdAsync(order.Id);
			// Only an uploaded invoice can be voided.
			if (record?.Status != BexioSyncStatus.Uploaded || record.InvoiceId <= 0) {
				return;
			}

			var existingRefunds = await _bexioOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
			// The same rule as the cancellation branch of GetMissedRefund, so an existing void or
			// full row blocks a second void.
			if (existingRefunds.Any(refund => refund.RefundType == BexioRefundType.Void && refund.Status != BexioRefundStatus.Skipped) ||
				existingRefunds.Any(refund => refund.RefundType == BexioRefundType.Full && refund.Status != BexioRefundStatus.Skipped)) {
				return;
			}

			var now = DateTime.UtcNow;
			await _bexioOrderSyncService.InsertRefundAsync(new BexioRefundSync {
				OrderId = order.Id,
				StoreId = order.StoreId,
				RefundType = BexioRefundType.Void,
				Status = BexioRefundStatus.Pending,
				RefundMethod = BexioRefundMethod.None,
				Amount = Math.Round(order.OrderTotal, 4),
				CreatedOnUtc = now,
				UpdatedOnUtc = now
			});
		}
		catch (Exception exception) {
			await LogMessageAsync($"Order {order.Id} cancellation could not be queued for Bexio credit note void: {exception.Message}");
			await _logger.ErrorAsync($"Bexio credit note void queueing failed for cancelled order {order.CustomOrderNumber}.", exception);
		}
	}
}

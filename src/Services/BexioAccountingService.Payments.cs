/*
 * Registers the payment of a paid order against its bexio invoice and keeps the sync record's
 * payment fields current. Success is null when nothing was attempted or needed, true when a
 * payment is registered or found, and false on a failed request. TimedOut marks connection
 * problems, which postpone the record to the server's retry time without counting an attempt.
 * Before posting, the invoice is fetched to refresh its status and compute the open amount. After
 * earlier attempts, existing payments are searched so that a lost response does not produce a
 * duplicate.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService : IBexioAccountingService
    {
        public async Task<(bool? Success, bool TimedOut, string Error)> CreatePaymentAsync(BexioOrderSync record, Order order, BexioAccountingSettings settings, BexioConnection connection, bool manual = false)
        {
            // Manual runs ignore the CreatePayments setting.
            if (!manual && !settings.CreatePayments)
                return (null, false, null);

            // The order is loaded when the caller passes none, as the manual flow does.
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
                return (null, false, "Order no longer exists.");

            if (!BexioInvoiceBuilder.IsPaid(order))
                return (null, false, $"Order {order.CustomOrderNumber} is no longer paid and is waiting for cancellation handling, state: {order.PaymentStatus}.");

            if (record.PaymentId > 0)
                return (null, false, "Payment already registered in Bexio.");

            // An invoice from another bexio company is not paid through this connection, and the
            // error is saved on the record.
            if (IsOtherCompany(record.CompanyId, connection))
            {
                var error = $"Invoice {record.InvoiceNumber} belongs to another Bexio company than the current connection";
                // Attempts rise to at least the configured maximum, with a floor of 1, so 2
                // attempts with a maximum of 5 become 5, while 7 stays 7.
                record.PaymentAttempts = Math.Max(record.PaymentAttempts, Math.Max(1, settings.MaxUploadAttempts));
                record.LastError = error;
                await _bexioOrderSyncService.UpdateAsync(record);

                return (null, false, error);
            }

            var (bankAccountId, paymentServiceId) = await GetPaymentAccountAsync(order, settings);
            if (!bankAccountId.HasValue && !paymentServiceId.HasValue)
            {
                var error = CommonHelper.EnsureMaximumLength($"payment method '{order.PaymentMethodSystemName}' has no Bexio bank account or payment service configured", 4000);
                // The warning is logged only when the error text changes, or on every manual run,
                // so scheduled runs do not repeat it daily.
                var noteAdded = !string.Equals(record.LastError, error, StringComparison.Ordinal);

                // Missing payment account configuration is retried one day later.
                record.PaymentNextAttemptOnUtc = DateTime.UtcNow.AddDays(1);
                record.LastError = error;
                await _bexioOrderSyncService.UpdateAsync(record);

                if (noteAdded || manual)
                    await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.Payment, BexioLogLevel.Warning, $"Order {order.CustomOrderNumber}: {error}", details: null, orderId: order.Id);

                return (null, false, error);
            }

            var invoiceResponse = await _bexioHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
            if (!invoiceResponse.IsSuccess || invoiceResponse.Data == null)
            {
                if (invoiceResponse.IsConnectionProblem)
                {
                    record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(invoiceResponse.RetryAtUtc);
                    await _bexioOrderSyncService.UpdateAsync(record);

                    return (null, true, invoiceResponse.Error);
                }

                // Other failures count an attempt and go through FailPaymentAsync.
                record.PaymentAttempts++;
                await FailPaymentAsync(record, order, settings, $"Invoice {record.InvoiceNumber}: {invoiceResponse.Error}", invoiceResponse.FormatDetails());

                return (false, false, invoiceResponse.Error);
            }

            var bexioInvoice = invoiceResponse.Data;
            // The fetched invoice's status is applied to the record before any payment decision.
            await ApplyInvoiceStatusAsync(record, bexioInvoice, settings, connection);

            // Draft and Cancelled invoices end with a skip result and no attempt counted.
            if (bexioInvoice.StatusId == (int)BexioInvoiceStatus.Draft)
                return (null, false, "Invoice is canceled in Bexio; payment registration skipped.");

            if (bexioInvoice.StatusId == (int)BexioInvoiceStatus.Cancelled)
                return (null, false, "Invoice is dunned in Bexio; payment registration skipped.");

            // The open amount prefers bexio's remaining amount, else total minus received with
            // missing values as 0, so a total of 100 and 30 received give 70.
            var openAmount = bexioInvoice.TotalRemainingPayments
                ?? (bexioInvoice.Total.GetValueOrDefault() - bexioInvoice.TotalReceivedPayments.GetValueOrDefault());
            var invoiceTotal = bexioInvoice.Total ?? openAmount;

            // The payment date is the order's paid date, or now, converted to the Swiss date and
            // formatted for bexio, and it also serves as a match key below.
            var paidDate = BexioHttpClient.FormatDate(BexioHttpClient.ToSwissDate(order.PaidDateUtc ?? DateTime.UtcNow));

            // After an earlier attempt, the payment may exist although its response was lost, so
            // bexio's payments are searched first.
            if (record.PaymentAttempts > 0)
            {
                var existingResponse = await _bexioHttpClient.GetInvoicePaymentsAsync(connection, record.InvoiceId);
                if (!existingResponse.IsSuccess)
                {
                    if (existingResponse.IsConnectionProblem)
                    {
                        record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(existingResponse.RetryAtUtc);
                        await _bexioOrderSyncService.UpdateAsync(record);

                        return (null, true, existingResponse.Error);
                    }

                    record.PaymentAttempts++;
                    await FailPaymentAsync(record, order, settings, $"Could not verify existing Bexio payments: {existingResponse.Error}", existingResponse.FormatDetails());

                    return (false, false, existingResponse.Error);
                }

                // A match needs the same date, bank account and payment service, and the amount is
                // not compared.
                var existingPayment = existingResponse.Data
                    ?.FirstOrDefault(payment => payment.Date == paidDate && payment.BankAccountId == bankAccountId && payment.PaymentServiceId == paymentServiceId);

                if (existingPayment != null)
                {
                    record.PaymentId = existingPayment.Id.Value;
                    record.PaymentCreatedOnUtc ??= DateTime.UtcNow;
                    record.PaymentAttempts = 0;
                    record.PaymentNextAttemptOnUtc = null;
                    record.LastError = null;
                    await _bexioOrderSyncService.UpdateAsync(record);

                    await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.Payment, BexioLogLevel.Warning,
                        $"Order {order.CustomOrderNumber}: Bexio payment for invoice {record.InvoiceNumber} found on verification, no duplicate created.", existingResponse.FormatDetails(), orderId: order.Id);

                    return (true, false, null);
                }
            }

            // Nothing open means nothing to pay, so attempts and retry time are cleared and the
            // run is a skip.
            if (openAmount <= decimal.Zero)
            {
                record.PaymentAttempts = 0;
                record.PaymentNextAttemptOnUtc = null;
                await _bexioOrderSyncService.UpdateAsync(record);

                return (null, false, "Invoice has no open amount in Bexio, no payment registered.");
            }

            // Pays the smaller of total and open amount, rounded half away from zero, so a total
            // of 100 and 70.005 open give 70.01.
            var paymentAmount = Math.Round(Math.Min(invoiceTotal, openAmount), 2, MidpointRounding.AwayFromZero);

            record.PaymentAttempts++;
            // The attempt and its retry time are saved before the request, so a lost response
            // still leaves the attempt counted. The delay index is capped at the last entry, so
            // with three delays, attempt 5 uses the third.
            record.PaymentNextAttemptOnUtc = DateTime.UtcNow.Add(BexioAccountingDefaults.RetryDelays[Math.Min(record.PaymentAttempts, BexioAccountingDefaults.RetryDelays.Length) - 1]);
            await _bexioOrderSyncService.UpdateAsync(record);

            var response = await _bexioHttpClient.CreateInvoicePaymentAsync(connection, record.InvoiceId, new BexioPayment
            {
                Date = paidDate,
                Value = paymentAmount,
                BankAccountId = bankAccountId,
                PaymentServiceId = paymentServiceId
            });
            if (!response.IsSuccess || response.Data?.Id is not > 0)
            {
                if (response.IsConnectionProblem)
                {
                    // A connection problem takes the attempt back and postpones the record
                    // instead.
                    record.PaymentAttempts--;
                    record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(response.RetryAtUtc);
                    await _bexioOrderSyncService.UpdateAsync(record);

                    return (null, true, response.Error);
                }

                // A success without a positive ID is also a failure, and it and uncertain
                // responses ask for a check in bexio before retrying.
                var errorMessage = response.IsSuccess
                        ? "Payment created in Bexio but no payment ID was returned by the API"
                        : response.Error ?? "Unknown error";

                if (response.IsUncertain || response.IsSuccess)
                    errorMessage += ". Payment should be verified in Bexio before retrying.";

                await FailPaymentAsync(record, order, settings, errorMessage, response.FormatDetails());

                return (false, false, errorMessage);
            }

            // Success clears attempts, retry time and the last error.
            record.PaymentId = response.Data.Id.Value;
            record.PaymentCreatedOnUtc = DateTime.UtcNow;
            record.PaymentAttempts = 0;
            record.PaymentNextAttemptOnUtc = null;
            record.LastError = null;
            await _bexioOrderSyncService.UpdateAsync(record);

            // A failed status refresh after payment is ignored, and the payment stays recorded.
            var invoiceResponseAfterPayment = await _bexioHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
            if (invoiceResponseAfterPayment.IsSuccess && invoiceResponseAfterPayment.Data != null)
                await ApplyInvoiceStatusAsync(record, invoiceResponseAfterPayment.Data, settings, connection);

            // The log names the bank account when one is set, otherwise the payment service.
            var accountName = bankAccountId.HasValue ? $"bank account {bankAccountId}" : $"payment service {paymentServiceId}";

            await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.Payment, BexioLogLevel.Information,
                $"Payment of {paymentAmount} {record.CurrencyCode} for order {order.CustomOrderNumber}, invoice {record.InvoiceNumber} registered in Bexio to {accountName} dated {paidDate}.", response.FormatDetails(), orderId: order.Id);

            await AddOrderNoteAsync(order.Id, $"Payment of {paymentAmount} {record.CurrencyCode}, invoice {record.InvoiceNumber} registered in Bexio as payment {record.PaymentId}.");

            return (true, false, null);
        }
    }
}

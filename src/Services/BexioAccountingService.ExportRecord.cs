/*
 * Uploads one order's sync record to Bexio as an invoice. A record that already holds an invoice
 * id returns early. A blocked order is skipped unless an earlier create was never confirmed.
 * Otherwise company lists are loaded, the invoice plan is built, and the contact is resolved. An
 * unconfirmed earlier write is then matched by its reference before a new invoice is created with
 * a fresh reference. Connection problems are postponed, other problems go through FailUploadAsync,
 * and a created or matched invoice is linked through LinkUploadedAsync.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    public async Task<BexioUploadResult> ExportRecordAsync(BexioOrderSync record, Order order = null,
        BexioAccountingSettings settings = null, UploadSource source = UploadSource.FromPaymentFlow,
        Nop.Core.Domain.Stores.Store store = null, BexioConnection connection = null)
    {
        // Uploaded or Voided records with an invoice id return at once without loading the order.
        // The same statuses with invoice id 0 fall through and are uploaded again.
        if (record.Status == BexioSyncStatus.Uploaded || record.Status == BexioSyncStatus.Voided)
        {
            if (record.InvoiceId > 0)
                return GetExistingResult(record);
        }

        //load the order when the caller did not pass it
        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
        // A record in any other status that already holds an invoice id is set to Uploaded and
        // cleared instead of being uploaded again.
        if (order is not null && record.InvoiceId > 0)
        {
            record.Status = BexioSyncStatus.Uploaded;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            await _bexioOrderSyncService.UpdateAsync(record);

            return GetExistingResult(record);
        }

        var skipReason = GetExportBlocker(order, settings, source);
        // A blocked order is still processed when an earlier create is unconfirmed, so the invoice
        // that may exist is handled by ProcessInvoiceAsync below rather than being lost by a skip.
        if (skipReason is not null && !(order is not null && record.UncertainSinceUtc != null))
            return await SkipRecordAsync(record, order, settings, skipReason);

        // A missing store is a non-retryable failure, because another attempt would find the same
        // store id.
        store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
        if (store is null)
            return await FailUploadAsync(record, order, settings, $"Store not found for order '{order.CustomOrderNumber}' (store id {order.StoreId}).",
                null, BexioLogType.OrderUpload, retryable: false);

        if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            return await SkipRecordAsync(record, order, settings, "Plugin is not enabled or configured for this store.");

        //every API call of this upload shares one connection
        connection ??= await CreateConnectionAsync(settings, order.StoreId);

        // Stamped before any later failure, so the attempt records the latest source.
        record.LastSource = source;

        // The company lists are fetched for the invoice's document date.
        var (companyLists, companyListsError, companyListsResponse) =
            await GetCompanyListsAsync(settings, order.StoreId, _invoiceBuilder.GetDocumentDate(order, settings));
        if (companyLists is null)
        {
            // A connection problem is postponed to RetryAtUtc through PostponeAsync rather than
            // counted through FailUploadAsync.
            if (companyListsResponse?.IsConnectionProblem == true)
                return await PostponeAsync(record, order, settings, companyListsError, companyListsResponse.RetryAtUtc);

            return await FailUploadAsync(record, order, settings, companyListsError, companyListsResponse?.FormatDetails(),
                BexioLogType.Connection, retryable: true);
        }

        var plan = await _invoiceBuilder.BuildAsync(order, settings, store, companyLists);
        // On the blocked-but-unconfirmed path, the plan is passed on only when it was built
        // without an error.
        if (skipReason is not null)
            return await ProcessInvoiceAsync(record, settings, order, skipReason, connection,
                string.IsNullOrEmpty(plan.Error) ? plan : null);

        if (!string.IsNullOrEmpty(plan.Error))
            return await FailUploadAsync(record, order, settings, plan.Error, null, plan.FailedStep, plan.Retryable, plan.Sku);

        //the contact shapes the invoice, so it is fixed before anything is created
        var contact = await ResolveContactIdAsync(order, settings, connection, companyLists, plan);
        // A contact lookup that asks to stop the run postpones the upload rather than failing it.
        if (contact.StopRun)
            return await PostponeAsync(record, order, settings, contact.Error, contact.RetryAtUtc);

        if (contact.ContactId <= 0)
            return await FailUploadAsync(record, order, settings, $"Failed to resolve the contact. {contact.Error}", contact.Details,
                BexioLogType.Contact, retryable: true);
        // The resolved contact id goes on both the invoice body and the record.
        plan.Invoice.ContactId = contact.ContactId;
        record.ContactId = contact.ContactId;

        //a write that was never answered must be matched before a new invoice body is generated
        if (record.UncertainSinceUtc != null && !string.IsNullOrWhiteSpace(record.UncertainReference))
        {
            // The search is narrowed by contact, expected total, stored reference and the time the
            // write began. Candidate invoices already linked to other orders are removed through
            // the callback.
            var lookup = await FindInvoiceByReferenceAsync(connection, contact.ContactId, plan.ExpectedTotal,
                record.UncertainReference, record.UncertainSinceUtc.Value, fromInvoiceIds =>
                    ExcludeOwnedByOtherOrdersAsync(fromInvoiceIds, record.OrderId));
            if (lookup.StopRun)
                return await PostponeAsync(record, order, settings, lookup.Error, lookup.RetryAtUtc);
            // The unconfirmed marker is kept on a lookup error, so the next attempt repeats this
            // lookup instead of creating a second invoice.
            if (!string.IsNullOrEmpty(lookup.Error))
                return await FailUploadAsync(record, order, settings,
                    $"Writing the invoice for order '{order.CustomOrderNumber}' in Bexio was not confirmed; confirm that nothing was created there and only then try uploading again. {lookup.Error}",
                    lookup.Details, BexioLogType.OrderUpload, retryable: true);
            // A match is linked as already existing and no new invoice is created.
            if (lookup.MatchId > 0)
                return await LinkUploadedAsync(record, order, settings, connection, lookup.MatchId, plan, null, true);
        }

        await SyncItemsAsync(plan, connection, settings, order);

        //one reference is generated per attempt
        plan.Invoice.ApiReference = $"BEXIO-{order.StoreId}-{order.Id}-{DateTime.UtcNow.Ticks}";
        // The marker and reference are saved before the create call, so that if the answer is lost
        // the next attempt knows a write may exist and searches for it first.
        record.UncertainSinceUtc = DateTime.UtcNow;
        record.UncertainReference = CommonHelper.EnsureMaximumLength(plan.Invoice.ApiReference, 100);
        await _bexioOrderSyncService.UpdateAsync(record);

        var createResponse = await _bexioHttpClient.CreateInvoiceAsync(connection, plan.Invoice);
        if (createResponse.IsSuccess && createResponse.Data?.Id > 0)
            return await LinkUploadedAsync(record, order, settings, connection, createResponse.Data.Id.Value, plan, createResponse, alreadyExisted: false);

        // A success without an id counts as unconfirmed too; only a clear failure clears the
        // marker.
        var createUncertain = createResponse.IsUncertain || createResponse.IsSuccess;
        if (!createUncertain)
        {
            record.UncertainSinceUtc = null;
            record.UncertainReference = null;
        }

        if (createResponse.IsConnectionProblem)
            return await PostponeAsync(record, order, settings, createResponse.Error, createResponse.RetryAtUtc);

        // The cached contact id is removed so the next attempt resolves the contact again.
        if (!string.IsNullOrEmpty(contact.CacheKey))
            await _staticCacheManager.RemoveAsync(BexioCacheKeys.ContactIdCacheKey, connection.CompanyId, contact.CacheKey);

        var reason = createResponse.IsSuccess ? "Bexio returned no invoice id after create." : createResponse.Error ?? "Bexio did not process the invoice create call.";
        if (createUncertain)
            reason += " The invoice may already exist; the next upload will try to match it.";

        return await FailUploadAsync(record, order, settings, reason, createResponse.FormatDetails(),
            BexioLogType.OrderUpload, retryable: true);
    }
}

/*
 * Saves the connected company and user into the settings, and finds the Bexio contact an order is
 * invoiced to. ResolveContactIdAsync tries, in order, the configured single contact, a cached id
 * for the contact type and e-mail, and a search by e-mail. As a last step it creates a new
 * contact, caching the id it settles on when an e-mail is known. Failures come back in the
 * ContactOutcome instead of being thrown.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    /// <summary>
    /// A null company or user blanks the fields and sets UserId to 0. Each field is saved without
    /// clearing the cache, and the settings cache is cleared once at the end.
    /// </summary>
    public async Task SaveProfileAsync(int storeScope, BexioCompanyProfile company, BexioUser user, bool ownConnection)
    {
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);
        var connectionStoreId = ownConnection ? storeScope : await GetCredentialStoreAsync(settings, storeScope);
        settings.CompanyId = company?.Id.ToString() ?? string.Empty;
        settings.CompanyName = company?.Name ?? string.Empty;
        settings.CompanyVatNumber = company?.MwstNr ?? string.Empty;
        settings.UserId = user?.Id ?? 0;
        settings.UserName = user?.DisplayName ?? string.Empty;
        await _settingService.SaveSettingAsync(settings, x => x.CompanyId, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.CompanyName, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.CompanyVatNumber, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.UserId, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, x => x.UserName, connectionStoreId, false);
        await _settingService.ClearCacheAsync();
    }

    public async Task<ContactOutcome> ResolveContactIdAsync(Order order, BexioAccountingSettings settings, BexioConnection connection, BexioCompanyLists lists, BexioInvoiceDraft draft)
    {
        var contactOutcome = new ContactOutcome();

        if (settings.ContactMode == ContactMode.SingleContact)
        {
            contactOutcome.ContactId = settings.SingleContactId;

            // No contact is looked up or created in this mode; an id of 0 or less only sets the
            // error.
            if (contactOutcome.ContactId <= 0)
                contactOutcome.Error = "Bexio contact mode is set to single contact, but no valid single contact ID is configured.";

            return contactOutcome;
        }

        var (prepared, email) = await _invoiceBuilder.PrepareContactAsync(order, settings, lists, draft.Language);

        // Part of the cache key, so a person and a company with the same e-mail get separate
        // entries. Any type id other than 1 counts as company.
        var contactType = prepared.ContactTypeId == 1 ? "Person" : "Company";
        CacheKey contactIdCacheKey = null;

        // Without an e-mail there is no cache key and no search, so a new contact is created every
        // time.
        if (!string.IsNullOrWhiteSpace(email))
        {
            contactOutcome.CacheKey = string.Concat(contactType, ":", email.ToLowerInvariant());
            contactIdCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(BexioCacheKeys.ContactIdCacheKey, connection.CompanyId, contactOutcome.CacheKey);

            // The default 0 marks a cache miss, since ids are accepted only when positive.
            var cachedContactId = await _staticCacheManager.GetAsync(contactIdCacheKey, 0);
            if (cachedContactId > 0)
            {
                contactOutcome.ContactId = cachedContactId;
                return contactOutcome;
            }

            var searchResult = await _bexioHttpClient.FindContactsByEmailAsync(connection, email);
            if (!searchResult.IsSuccess)
            {
                contactOutcome.Error = searchResult.Error;
                contactOutcome.Details = searchResult.FormatDetails();
                // StopRun is set only for connection problems, and RetryAtUtc is copied from the
                // response.
                contactOutcome.StopRun = searchResult.IsConnectionProblem;
                contactOutcome.RetryAtUtc = searchResult.RetryAtUtc;
                return contactOutcome;
            }

            // Only contacts whose trimmed mail equals the e-mail, ignoring case, are kept. Company
            // contacts come before others, then the lowest id wins, so the same list always yields
            // the same contact.
            var existing = searchResult.Data?
                .Where(contact => string.Equals((contact.Mail ?? string.Empty).Trim(), email, StringComparison.OrdinalIgnoreCase))
                .OrderBy(contact => contact.ContactTypeId == BexioAccountingDefaults.ContactTypeCompany ? 0 : 1)
                .ThenBy(contact => contact.Id)
                .FirstOrDefault();

            if (existing is not null)
            {
                contactOutcome.ContactId = existing.Id.Value;
                await _staticCacheManager.SetAsync(contactIdCacheKey, contactOutcome.ContactId);
                return contactOutcome;
            }
        }

        // Reached when there is no e-mail or no exact match.
        var createResult = await _bexioHttpClient.CreateContactAsync(connection, prepared);
        // A success without a positive id counts as a failure, with a fixed message when the
        // response gives no error.
        if (!createResult.IsSuccess || !(createResult.Data?.Id > 0))
        {
            contactOutcome.Error = createResult.Error ?? "Contact create returned no ID.";
            contactOutcome.Details = createResult.FormatDetails();
            contactOutcome.StopRun = createResult.IsConnectionProblem;
            contactOutcome.RetryAtUtc = createResult.RetryAtUtc;
            return contactOutcome;
        }

        contactOutcome.ContactId = createResult.Data.Id.Value;
        if (contactIdCacheKey is not null)
            await _staticCacheManager.SetAsync(contactIdCacheKey, contactOutcome.ContactId);
        // Name1 and Name2 joined by a space, leaving out blank parts, for the log line only.
        var contactLabel = string.Join(" ", new[] { prepared.Name1, prepared.Name2 }.Where(part => !string.IsNullOrWhiteSpace(part)));
        await _bexioLogService.LogAsync(settings, order.StoreId, BexioLogType.ContactCreate, BexioLogLevel.Information, $"Created contact '{contactLabel}' with nr '{createResult.Data.Nr}' for order {order.CustomOrderNumber}", createResult.FormatDetails(), order.Id);
        return contactOutcome;
    }
}

/*
 * Writes the posted configuration back into the plug-in settings for the active store scope.
 * Values are trimmed, clamped or given fallbacks, and then each setting is stored for the store or
 * removed from it according to its override flag. Three diagnostic settings always go to the
 * shared scope. A changed access token clears the stored company link and cached data.
 * Per-payment-method account values come from the raw form and are kept per store only when they
 * differ from the shared value. Caches are cleared once at the end, and the result tells the
 * caller that a new personal access token was saved.
 */
using System.Runtime.CompilerServices;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

/// <summary>
/// Backend settings controller for the Bexio Accounting plugin.
/// </summary>
public partial class BexioAccountingSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Saves the backend settings from the posted model, the per-store overrides and the per-payment-method rules.
    /// </summary>
    /// <param name="model">The posted configuration model.</param>
    /// <param name="form">The raw form collection (holds the per-plugin payment method fields).</param>
    /// <param name="storeScope">The active store scope, or zero for the default configuration.</param>
    async Task<bool> SaveSettingsAsync( ConfigurationModel model, IFormCollection form, int storeScope )
    {
        // Loading with the store scope means any value not overwritten below keeps its current
        // merged state before the per-store save decides where it goes.
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>( storeScope );

        settings.Enabled = model.Enabled;
        // Each enum is converted by ToEnum with a fallback value passed as the second argument.
        settings.ConnectionMode = ToEnum( model.ConnectionModeId, ConnectionMode.PersonalAccessToken );

        var reconnectRequired = false;

        // An empty token field keeps the stored token, because the form never receives the token
        // back. Tokens are compared trimmed and case-sensitively; for example, a stored "abc" and
        // a posted " abc " are equal, so no reconnect is flagged.
        if ( !string.IsNullOrWhiteSpace( model.AccessToken ) )
        {
            var submittedToken = model.AccessToken.Trim();
            reconnectRequired = !string.Equals( submittedToken, settings.AccessToken?.Trim(), StringComparison.Ordinal );

            if ( reconnectRequired )
            {
                // The saved time and the expiry are reset only together with a changed token.
                // Resaving the same token therefore leaves its expiry untouched.
                settings.AccessToken = submittedToken;
                settings.TokenSavedOnUtc = DateTime.UtcNow;
                settings.TokenExpiresOnUtc = BexioHttpClient.ReadTokenExpiry( settings.AccessToken );
            }
        }

        // The client id is always overwritten, and a blank field clears it. The client secret,
        // like the token, is replaced only when a new value is typed.
        settings.ClientId = model.ClientId?.Trim() ?? string.Empty;

        if ( !string.IsNullOrWhiteSpace( model.ClientSecret ) )
            settings.ClientSecret = model.ClientSecret.Trim();

        settings.ExportTrigger = ToEnum( model.ExportTriggerId, ExportTrigger.OrderPaid );
        settings.ExportFromDateUtc = model.ExportFromDateUtc;
        // Blank names are dropped, the rest are trimmed and de-duplicated case-insensitively,
        // keeping the first spelling. For example, ["Cash", " cash ", ""] is stored as "Cash".
        settings.ExcludedPaymentMethods = string.Join( ',', ( model.SelectedExcludedPaymentMethods ?? new List<string>() )
            .Where( systemName => !string.IsNullOrWhiteSpace( systemName ) )
            .Select( systemName => systemName.Trim() )
            .Distinct( StringComparer.InvariantCultureIgnoreCase ) );
        settings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
        // The upload attempt count is forced into 1 to 100, so 0 becomes 1 and 250 becomes 100.
        settings.MaxUploadAttempts = Math.Clamp( model.MaxUploadAttempts, 1, 100 );
        settings.IssueInvoices = model.IssueInvoices;
        settings.InvoiceDateSource = ToEnum( model.InvoiceDateSourceId, InvoiceDateSource.ExportDate );
        settings.ShippingDateSource = ToEnum( model.ShippingDateSourceId, ShippingDateSource.ShippedDate );
        settings.TaxMode = ToEnum( model.TaxModeId, TaxMode.Auto );
        settings.DocumentLanguage = ToEnum( model.DocumentLanguageId, DocumentLanguage.German );
        // The title is trimmed and then cut to MaxTitleLength characters.
        settings.InvoiceTitle = CommonHelper.EnsureMaximumLength( model.InvoiceTitle?.Trim() ?? string.Empty, BexioAccountingDefaults.MaxTitleLength );
        settings.InvoiceHeader = model.InvoiceHeader?.Trim() ?? string.Empty;
        settings.InvoiceFooter = model.InvoiceFooter?.Trim() ?? string.Empty;
        // Payment terms are limited to 0 to 365 days. Negative ids below become 0, which means
        // unset.
        settings.PaymentTermDays = Math.Clamp( model.PaymentTermDays, 0, 365 );
        settings.UnitId = Math.Max( 0, model.UnitId );
        settings.PaymentTypeId = Math.Max( 0, model.PaymentTypeId );
        settings.InvoiceBankAccountId = Math.Max( 0, model.InvoiceBankAccountId );
        settings.UseOrderCurrency = model.UseOrderCurrency;
        settings.DiscountMode = ToEnum( model.DiscountModeId, DiscountMode.NegativePositions );
        settings.ContactMode = ToEnum( model.ContactModeId, ContactMode.PerCustomer );
        settings.SingleContactId = Math.Max( 0, model.SingleContactId );
        settings.UseCompanyAsContact = model.UseCompanyAsContact;
        settings.ItemSyncMode = ToEnum( model.ItemSyncModeId, ItemSyncMode.CustomLines );
        settings.ProductKey = ToEnum( model.ProductKeyId, ProductKey.Sku );
        settings.SalesAccountId = Math.Max( 0, model.SalesAccountId );
        settings.ServiceAccountId = Math.Max( 0, model.ServiceAccountId );
        settings.ShippingAccountId = Math.Max( 0, model.ShippingAccountId );
        settings.PaymentFeeAccountId = Math.Max( 0, model.PaymentFeeAccountId );
        settings.DiscountAccountId = Math.Max( 0, model.DiscountAccountId );
        settings.GiftCardAccountId = Math.Max( 0, model.GiftCardAccountId );
        settings.RoundingAccountId = Math.Max( 0, model.RoundingAccountId );
        settings.StandardTaxId = Math.Max( 0, model.StandardTaxId );
        settings.ReducedTaxId = Math.Max( 0, model.ReducedTaxId );
        settings.SpecialTaxId = Math.Max( 0, model.SpecialTaxId );
        settings.ZeroTaxId = Math.Max( 0, model.ZeroTaxId );
        settings.ExportTaxNote = model.ExportTaxNote?.Trim() ?? string.Empty;
        settings.CreatePayments = model.CreatePayments;
        settings.DefaultPaymentBankAccountId = Math.Max( 0, model.DefaultPaymentBankAccountId );
        settings.MarkOrdersPaid = model.MarkOrdersPaid;
        settings.SyncRefunds = model.SyncRefunds;
        settings.VoidCancelledOrders = model.VoidCancelledOrders;
        settings.InvoiceEmailMode = ToEnum( model.InvoiceEmailModeId, InvoiceEmailMode.None );
        settings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;
        settings.MarkAsSentInBexio = model.MarkAsSentInBexio;
        settings.BexioSendSubject = model.BexioSendSubject?.Trim() ?? string.Empty;
        settings.BexioSendMessage = model.BexioSendMessage?.Trim() ?? string.Empty;

        // A non-empty send message must contain NetworkLinkPlaceholder, matched
        // case-insensitively. If it is missing, the placeholder is appended at the end and the
        // admin is warned. An empty message stays empty.
        if ( !string.IsNullOrEmpty( settings.BexioSendMessage )
            && !settings.BexioSendMessage.Contains( BexioAccountingDefaults.NetworkLinkPlaceholder, StringComparison.InvariantCultureIgnoreCase ) )
        {
            settings.BexioSendMessage += BexioAccountingDefaults.NetworkLinkPlaceholder;
            _notificationService.WarningNotification( await _localizationService.GetResourceAsync( "Plugins.MelveVo.BexioAccounting.Settings.BexioSendMessage.MissingTablePlaceholder" ), true, 0 );
        }

        settings.LogMode = ToEnum( model.LogModeId, IntegrationLogMode.All );
        settings.LogRetentionDays = Math.Max( 0, model.LogRetentionDays );
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // These three settings are saved to store 0 with no override handling, so a change made
        // inside a store scope alters the shared value. The prepare method reads them from the
        // shared settings for the same reason.
        await _settingService.SaveSettingAsync( settings, x => x.LogRetentionDays, 0, false );

        await _settingService.SaveSettingAsync( settings, x => x.showDebugInfo, 0, false );

        await _settingService.SaveSettingAsync( settings, x => x.SerialNumber, 0, false );

        // The && binds first, so this is override-ticked OR (store scope AND token changed). For
        // example, a store scope with a new token and the box unticked still stores the token for
        // that store instead of deleting it.
        var clearAccessToken = model.AccessToken_OverrideForStore || storeScope > 0 && reconnectRequired;

        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ConnectionMode, model.ConnectionModeId_OverrideForStore, storeScope, false );
        // The token, its saved time and its expiry use the same flag, so all three are stored in,
        // or removed from, the same scope together.
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.AccessToken, clearAccessToken, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.TokenSavedOnUtc, clearAccessToken, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.TokenExpiresOnUtc, clearAccessToken, storeScope, false );

        // A new token may belong to another company. CompanyId and UserId are therefore blanked
        // and saved with the token's flag, and cached service data is dropped.
        if ( reconnectRequired )
        {
            settings.CompanyId = string.Empty;
            settings.UserId = 0;

            await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.CompanyId, clearAccessToken, storeScope, false );
            await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.UserId, clearAccessToken, storeScope, false );

            await _bexioAccountingService.ClearCacheAsync();
        }

        // Every call passes false for cache clearing; the cache is cleared once after all writes.
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.IssueInvoices, model.IssueInvoices_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ShippingDateSource, model.ShippingDateSourceId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.TaxMode, model.TaxModeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceTitle, model.InvoiceTitle_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceHeader, model.InvoiceHeader_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceFooter, model.InvoiceFooter_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.PaymentTermDays, model.PaymentTermDays_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.UnitId, model.UnitId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.PaymentTypeId, model.PaymentTypeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceBankAccountId, model.InvoiceBankAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.UseOrderCurrency, model.UseOrderCurrency_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.DiscountMode, model.DiscountModeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ContactMode, model.ContactModeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.SingleContactId, model.SingleContactId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.UseCompanyAsContact, model.UseCompanyAsContact_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.SalesAccountId, model.SalesAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ServiceAccountId, model.ServiceAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ShippingAccountId, model.ShippingAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.PaymentFeeAccountId, model.PaymentFeeAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.DiscountAccountId, model.DiscountAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.GiftCardAccountId, model.GiftCardAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.RoundingAccountId, model.RoundingAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.StandardTaxId, model.StandardTaxId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ReducedTaxId, model.ReducedTaxId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.SpecialTaxId, model.SpecialTaxId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ZeroTaxId, model.ZeroTaxId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.ExportTaxNote, model.ExportTaxNote_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.CreatePayments, model.CreatePayments_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.DefaultPaymentBankAccountId, model.DefaultPaymentBankAccountId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.InvoiceEmailMode, model.InvoiceEmailModeId_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.MarkAsSentInBexio, model.MarkAsSentInBexio_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.BexioSendSubject, model.BexioSendSubject_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.BexioSendMessage, model.BexioSendMessage_OverrideForStore, storeScope, false );
        await _settingService.SaveSettingOverridablePerStoreAsync( settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false );

        // Payment account values are read from the raw form, because each field name is
        // PaymentMethodFormPrefix plus the plugin system name and is not a model property.
        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();

        foreach ( var plugin in paymentMethods )
        {
            var settingKey = $"{BexioAccountingDefaults.PaymentAccountSettingPrefix}{plugin.PluginDescriptor.SystemName}";
            var rawValue = form[$"{BexioAccountingDefaults.Settings.PaymentMethodFormPrefix}{plugin.PluginDescriptor.SystemName}"].ToString()?.Trim() ?? string.Empty;

            // In the default scope the posted value, even an empty one, becomes the shared value.
            if ( storeScope <= 0 )
            {
                await _settingService.SetSettingAsync( settingKey, rawValue, storeScope, false );

                continue;
            }

            // The shared (store 0) value is the baseline for deciding whether the store needs its
            // own entry.
            var currentValue = await _settingService.GetSettingByKeyAsync<string>( settingKey, string.Empty );

            // When the posted value equals the shared one, any store-specific row is deleted so
            // the store inherits later changes. Only a differing value is stored per store.
            if ( ( currentValue ?? string.Empty ) == rawValue )
            {
                var setting = await _settingService.GetSettingAsync( settingKey, storeScope, false );

                if ( setting is not null )
                    await _settingService.DeleteSettingAsync( setting );
            }
            else
            {
                await _settingService.SetSettingAsync( settingKey, rawValue, storeScope, false );
            }
        }

        //now clear settings cache
        await _settingService.ClearCacheAsync();
        // The all-settings dictionary cache entry is removed as well, so the next load sees the
        // writes made with cache clearing turned off.
        await _staticCacheManager.RemoveAsync( NopSettingsDefaults.SettingsAllAsDictionaryCacheKey );

        // A single contact is checked only after the caches are cleared, and it is skipped when
        // the token changed because the company link has just been blanked.
        if ( settings.ContactMode == ContactMode.SingleContact && settings.SingleContactId > 0 && !reconnectRequired )
        {
            // Settings are reloaded so the contact lookup uses the freshly stored, merged values
            // for this scope.
            var bexioSettings = await _settingService.LoadSettingAsync<BexioAccountingSettings>( storeScope );
            var ( _, errorMessage ) = await _bexioAccountingService.GetContactAsync( bexioSettings, storeScope, settings.SingleContactId );

            // A failing lookup only shows an error notification; the settings stay saved.
            if ( !string.IsNullOrEmpty( errorMessage ) )
                _notificationService.ErrorNotification( string.Format( await _localizationService.GetResourceAsync( "Plugins.MelveVo.BexioAccounting.Error.SingleContact" ), errorMessage ), true, 0 );
        }

        // True only when the token changed while the mode is personal access token. A changed
        // token in OAuth mode returns false.
        return reconnectRequired && settings.ConnectionMode == ConnectionMode.PersonalAccessToken;
    }

    #endregion
}

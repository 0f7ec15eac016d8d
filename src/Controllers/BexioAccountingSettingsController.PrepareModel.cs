/*
 * Builds the admin configuration model for one store scope. It reads the merged plug-in settings
 * and copies each value into the model. While connected, it fetches the Bexio lookup lists and
 * filters, sorts and turns them into drop-down items, so that every saved id can still be shown.
 * It adds the entries for each payment plugin and, for a store scope, flags which values are
 * stored for that store. Nothing is written here; the model only carries saved state and choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

public partial class BexioAccountingSettingsController : BaseAdminController
{
    /// <summary>
    /// The model is filled in four phases, in order: scalar values, enum lists, Bexio lookup lists
    /// with their placeholders, then payment-method rows and store override flags. Bexio API calls
    /// happen only while connected, and each failing list adds its error text to ListsError. A
    /// failure does not stop the page from rendering.
    /// </summary>
    private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope, Store store)
    {
        // For a store scope above zero this gives store-specific values layered over the shared
        // defaults. With scope zero it gives the shared values only.
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);
        // LogRetentionDays, showDebugInfo and SerialNumber are read from the shared (store 0)
        // settings even inside a store scope. The save method always writes those three to store
        // 0, so they are global.
        var ownerSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<BexioAccountingSettings>()
            : settings;

        // These three localized texts become the first, empty entry of the drop-downs built
        // further down. Each list picks the wording that fits its field.
        var msgChooseItem = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.BexioAccounting.General.ChooseItem");
        var msgNone = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.BexioAccounting.General.None");
        var msgNotConfigured = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.BexioAccounting.General.NotConfigured");

        // isConnected decides whether any Bexio list is fetched. It is computed once and reused
        // for the list block and the setup warnings.
        var isConnected = await _bexioAccountingService.IsConnectedAsync(settings, storeScope);
        // The expiry is read whatever the connection mode. Only the displayed date is limited to
        // OAuth, while the Soon and Expired flags use it in every mode.
        var tokenExpiresOn = BexioConnection.GetTokenExpiresOnUtc(settings);

        // Secrets are never copied back into the model; only HasAccessToken and HasClientSecret
        // tell the view that a value is stored.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            ConnectionModeId = (int)settings.ConnectionMode,
            HasAccessToken = !string.IsNullOrWhiteSpace(settings.AccessToken),
            ClientId = settings.ClientId,
            HasClientSecret = !string.IsNullOrWhiteSpace(settings.ClientSecret),
            HasRefreshToken = await _bexioAccountingService.HasRefreshTokenAsync(storeScope),
            RedirectUri = _bexioAccountingService.GetRedirectUri(store),
            Scopes = BexioConnection.OAuthScopes,
            IsConnected = isConnected,
            HasCredentials = await _bexioAccountingService.HasCredentialsAsync(settings, storeScope),
            CompanyName = settings.CompanyName,
            CompanyVatNumber = settings.CompanyVatNumber,
            UserName = settings.UserName,
            TokenExpiresOn = settings.ConnectionMode == ConnectionMode.OAuth && tokenExpiresOn.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(tokenExpiresOn.Value, DateTimeKind.Utc)
                : null,
            TokenExpiresSoon = tokenExpiresOn.HasValue && tokenExpiresOn.Value <= DateTime.UtcNow.AddDays(BexioAccountingDefaults.TokenWarningDays),
            TokenExpired = tokenExpiresOn.HasValue && tokenExpiresOn.Value <= DateTime.UtcNow,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            SelectedExcludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList(),
            SkipZeroTotalOrders = settings.SkipZeroTotalOrders,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            IssueInvoices = settings.IssueInvoices,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            ShippingDateSourceId = (int)settings.ShippingDateSource,
            TaxModeId = (int)settings.TaxMode,
            DocumentLanguageId = (int)settings.DocumentLanguage,
            InvoiceTitle = settings.InvoiceTitle,
            InvoiceHeader = settings.InvoiceHeader,
            InvoiceFooter = settings.InvoiceFooter,
            PaymentTermDays = settings.PaymentTermDays,
            UnitId = settings.UnitId,
            PaymentTypeId = settings.PaymentTypeId,
            InvoiceBankAccountId = settings.InvoiceBankAccountId,
            UseOrderCurrency = settings.UseOrderCurrency,
            DiscountModeId = (int)settings.DiscountMode,
            ContactModeId = (int)settings.ContactMode,
            SingleContactId = settings.SingleContactId,
            UseCompanyAsContact = settings.UseCompanyAsContact,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            SalesAccountId = settings.SalesAccountId,
            ServiceAccountId = settings.ServiceAccountId,
            ShippingAccountId = settings.ShippingAccountId,
            PaymentFeeAccountId = settings.PaymentFeeAccountId,
            DiscountAccountId = settings.DiscountAccountId,
            GiftCardAccountId = settings.GiftCardAccountId,
            RoundingAccountId = settings.RoundingAccountId,
            StandardTaxId = settings.StandardTaxId,
            ReducedTaxId = settings.ReducedTaxId,
            SpecialTaxId = settings.SpecialTaxId,
            ZeroTaxId = settings.ZeroTaxId,
            ExportTaxNote = settings.ExportTaxNote,
            CreatePayments = settings.CreatePayments,
            DefaultPaymentBankAccountId = settings.DefaultPaymentBankAccountId,
            MarkOrdersPaid = settings.MarkOrdersPaid,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            InvoiceEmailModeId = (int)settings.InvoiceEmailMode,
            AddInvoiceToOrderNotes = settings.AddInvoiceToOrderNotes,
            MarkAsSentInBexio = settings.MarkAsSentInBexio,
            BexioSendSubject = settings.BexioSendSubject,
            BexioSendMessage = settings.BexioSendMessage,
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(BexioAccountingDefaults.InvoiceEmailTemplateName))
                .FirstOrDefault()?.Id ?? 0,
            LogRetentionDays = ownerSettings.LogRetentionDays,
            showDebugInfo = ownerSettings.showDebugInfo,
            SerialNumber = ownerSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync(),
            StoreUrl = await _testDataPlugin.GetStoreUrlAsync(),
            TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd()
        };

        // Each enum list is built with the current setting value passed in.
        model.AvailableConnectionModes = await PrepareEnumSelectListAsync(settings.ConnectionMode);
        model.AvailableExportTriggers = await PrepareEnumSelectListAsync(settings.ExportTrigger);
        model.AvailableInvoiceDateSources = await PrepareEnumSelectListAsync(settings.InvoiceDateSource);
        model.AvailableShippingDateSources = await PrepareEnumSelectListAsync(settings.ShippingDateSource);
        model.AvailableTaxModes = await PrepareEnumSelectListAsync(settings.TaxMode);
        model.AvailableDocumentLanguages = await PrepareEnumSelectListAsync(settings.DocumentLanguage);
        model.AvailableDiscountModes = await PrepareEnumSelectListAsync(settings.DiscountMode);
        model.AvailableContactModes = await PrepareEnumSelectListAsync(settings.ContactMode);
        model.AvailableItemSyncModes = await PrepareEnumSelectListAsync(settings.ItemSyncMode);
        model.AvailableProductKeys = await PrepareEnumSelectListAsync(settings.ProductKey);
        model.AvailableInvoiceEmailModes = await PrepareEnumSelectListAsync(settings.InvoiceEmailMode);
        model.AvailableLogModes = await PrepareEnumSelectListAsync(settings.LogMode);

        // All lists start empty so the code after the connected block works unchanged when there
        // is no connection. In that case the drop-downs hold only the saved ids and their
        // placeholder.
        var listsError = new List<string>();
        var availableAccounts = new List<SelectListItem>();
        var availableTaxDependentAccounts = new List<SelectListItem>();
        var availableTaxes = new List<SelectListItem>();
        IList<BexioTax> bexioTaxes = new List<BexioTax>();
        var availableBankAccounts = new List<SelectListItem>();
        var availableUnits = new List<SelectListItem>();
        var availablePaymentTypes = new List<SelectListItem>();

        if (isConnected)
        {
            // Each lookup returns its items together with an error string. An error is collected
            // but does not stop the other lookups, so the page can still show the lists that did
            // load.
            var (accounts, accountsError) = await _bexioAccountingService.GetAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(accountsError))
                listsError.Add(accountsError);

            // The sales account list keeps accounts with a positive id that are not explicitly
            // inactive; a null IsActive passes. They are ordered by account number, then name, and
            // only those whose AccountType, with null read as 0, equals AccountTypeEarning are
            // kept. For example, an inactive earning account or an active expense account is
            // dropped.
            availableAccounts = accounts
                .Where(account => account.Id > 0 && account.IsActive != false)
                .OrderBy(account => account.AccountNo)
                .ThenBy(account => account.Name)
                .ToList()
                .Where(account => account.AccountType.GetValueOrDefault() == BexioAccountingDefaults.AccountTypeEarning)
                .Select(account => new SelectListItem(account.ListText, account.Id.ToString()))
                .ToList();
            // The list for the gift card and rounding accounts uses the same filter and order but
            // keeps every account type.
            availableTaxDependentAccounts = accounts
                .Where(account => account.Id > 0 && account.IsActive != false)
                .OrderBy(account => account.AccountNo)
                .ThenBy(account => account.Name)
                .ToList()
                .Select(account => new SelectListItem(account.ListText, account.Id.ToString()))
                .ToList();

            var (taxes, taxesError) = await _bexioAccountingService.GetSalesTaxesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(taxesError))
                listsError.Add(taxesError);

            // The unfiltered tax list is kept for PrepareSetupWarningsAsync, while the drop-down
            // uses only positive ids.
            bexioTaxes = taxes;
            // Taxes are ordered by rate, highest first, with a missing rate read as 0, then by
            // code. For example, rates 8, 2 and 0 appear in that order.
            availableTaxes = taxes
                .Where(tax => tax.Id > 0)
                .OrderByDescending(tax => tax.Value.GetValueOrDefault())
                .ThenBy(tax => tax.Code)
                .Select(tax => new SelectListItem(tax.ListText, tax.Id.ToString()))
                .ToList();

            var (bankAccounts, bankAccountsError) = await _bexioAccountingService.GetBankAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(bankAccountsError))
                listsError.Add(bankAccountsError);

            availableBankAccounts = bankAccounts
                .Where(account => account.Id > 0)
                .OrderBy(account => account.Name)
                .Select(account => new SelectListItem(account.ListText, account.Id.ToString()))
                .ToList();

            var (units, unitsError) = await _bexioAccountingService.GetUnitsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(unitsError))
                listsError.Add(unitsError);

            availableUnits = units
                .Where(unit => unit.Id > 0)
                .OrderBy(unit => unit.Name)
                .Select(unit => new SelectListItem(unit.Name, unit.Id.ToString()))
                .ToList();

            var (paymentTypes, paymentTypesError) = await _bexioAccountingService.GetPaymentTypesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(paymentTypesError))
                listsError.Add(paymentTypesError);

            availablePaymentTypes = paymentTypes
                .Where(type => type.Id > 0)
                .OrderBy(type => type.Name)
                .Select(type => new SelectListItem(type.Name, type.Id.ToString()))
                .ToList();
        }

        // These five saved account ids are passed to AddSelectedAccount against the earning-only
        // list, each converted to its string form; an unset id passes as "0".
        foreach (var id in new[] { settings.SalesAccountId, settings.ServiceAccountId, settings.ShippingAccountId, settings.PaymentFeeAccountId, settings.DiscountAccountId })
        {
            AddSelectedAccount(availableAccounts, id
                .ToString());
        }

        // The gift card and rounding ids are checked against the list of all account types, not
        // the earning-only one.
        foreach (var id in new[] { settings.GiftCardAccountId, settings.RoundingAccountId })
        {
            AddSelectedAccount(availableTaxDependentAccounts, id
                .ToString());
        }

        foreach (var id in new[] { settings.StandardTaxId, settings.ReducedTaxId, settings.SpecialTaxId, settings.ZeroTaxId })
        {
            AddSelectedAccount(availableTaxes, id
                .ToString());
        }

        // The default payment bank account and the invoice bank account share one bank-account
        // list before it is copied twice with different placeholders below.
        AddSelectedAccount(availableBankAccounts, settings.DefaultPaymentBankAccountId
            .ToString());
        AddSelectedAccount(availableBankAccounts, settings.InvoiceBankAccountId
            .ToString());
        AddSelectedAccount(availableUnits, settings.UnitId
            .ToString());
        AddSelectedAccount(availablePaymentTypes, settings.PaymentTypeId
            .ToString());

        // availableBankAccounts feeds two model lists. One has the choose-item text as its first
        // entry and the invoice bank account list has the none text, so the same items get
        // different empty-choice wording.
        model.AvailableSalesAccounts = CloneWithSelection(availableAccounts, msgChooseItem);
        model.AvailableAccounts = CloneWithSelection(availableTaxDependentAccounts, msgChooseItem);
        model.AvailableTaxes = CloneWithSelection(availableTaxes, msgNotConfigured);
        model.AvailableBankAccounts = CloneWithSelection(availableBankAccounts, msgChooseItem);
        model.AvailableInvoiceBankAccounts = CloneWithSelection(availableBankAccounts, msgNone);
        model.AvailableUnits = CloneWithSelection(availableUnits, msgNotConfigured);
        model.AvailablePaymentTypes = CloneWithSelection(availablePaymentTypes, msgNone);

        // Warnings are built after the lookups so they can use the connection state and the raw
        // Bexio tax list.
        model.SetupWarnings = await PrepareSetupWarningsAsync(settings, isConnected, storeScope, bexioTaxes);

        // A payment account value is a prefixed string, not a bare id. Bank accounts get
        // BankAccountPrefix and payment services get PaymentServicePrefix, so one saved setting
        // can point to either kind; for example, bank account 7 becomes BankAccountPrefix followed
        // by "7".
        var paymentAccounts = availableBankAccounts
            .Select(account => new SelectListItem(account.Text, $"{BexioAccountingDefaults.BankAccountPrefix}{account.Value}"))
            .ToList();

        // Each payment service gets a localized label whose resource key is
        // PaymentMethodPromptResourcePrefix followed by the service label.
        foreach (var (id, label) in BexioAccountingDefaults.PaymentServices)
        {
            var resource = await _localizationService
                .GetResourceAsync($"{BexioAccountingDefaults.PaymentMethodPromptResourcePrefix}{label}");

            paymentAccounts.Add(new SelectListItem(resource,
                $"{BexioAccountingDefaults.PaymentServicePrefix}{id}"));
        }

        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();
        foreach (var method in paymentMethods)
        {
            // The last argument asks for the shared value when the store has none, so a store
            // scope shows the inherited account for each payment plugin.
            var accountValue = await _settingService.GetSettingByKeyAsync<string>(
                $"{BexioAccountingDefaults.PaymentAccountSettingPrefix}{method.PluginDescriptor.SystemName}",
                string.Empty,
                storeScope,
                true);

            // A saved value that matches no offered item, compared case-insensitively, is still
            // added with an explanatory label. This way the selection survives display and is not
            // silently replaced by the placeholder.
            if (!string.IsNullOrWhiteSpace(accountValue) &&
                !paymentAccounts.Any(item => item.Value.Equals(accountValue, StringComparison.InvariantCultureIgnoreCase)))
            {
                paymentAccounts.Add(new SelectListItem(
                    $"{accountValue} (saved AccountCode1 from Bexio, currently not returned by current account list endpoint)",
                    accountValue));
            }

            // Each loaded payment plugin gives one mapping row for the account table and one entry
            // in the exclusion list.
            model.PaymentMethods.Add(new ConfigurationModel.PaymentMethodModel
            {
                SystemName = method.PluginDescriptor.SystemName,
                FriendlyName = method.PluginDescriptor.FriendlyName,
                AccountValue = accountValue
            });

            model.AvailablePaymentMethods.Add(new SelectListItem(method.PluginDescriptor.FriendlyName, method.PluginDescriptor.SystemName));
        }

        // The placeholder is inserted at index 0 only after every bank account, service and
        // orphaned saved value has been added, so it stays first.
        paymentAccounts.Insert(0, new SelectListItem(msgChooseItem, string.Empty));
        model.AvailablePaymentAccounts = paymentAccounts;

        // Excluded system names that match no loaded payment plugin are added with the name as
        // their label. This keeps them selected instead of dropping them when the form is saved
        // again.
        foreach (var systemName in model.SelectedExcludedPaymentMethods)
        {
            if (!model.AvailablePaymentMethods.Any(item => string.Equals(item.Value, systemName, StringComparison.InvariantCultureIgnoreCase)))
                model.AvailablePaymentMethods.Add(new SelectListItem(systemName, systemName));
        }

        // Identical errors from several lookups appear once, joined with " | ".
        if (listsError.Any())
            model.ListsError = string.Join(" | ", listsError.Distinct());

        // Override flags exist only for a store scope. Each one is true when a store-specific
        // value is stored for that setting, which is what the view uses to tick the override
        // boxes.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ConnectionModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ConnectionMode, storeScope);
            model.AccessToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AccessToken, storeScope);
            model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientId, storeScope);
            model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportFromDateUtc, storeScope);
            model.ExcludedPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludedPaymentMethods, storeScope);
            model.SkipZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipZeroTotalOrders, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxUploadAttempts, storeScope);
            model.IssueInvoices_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IssueInvoices, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceDateSource, storeScope);
            model.ShippingDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingDateSource, storeScope);
            model.TaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TaxMode, storeScope);
            model.DocumentLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DocumentLanguage, storeScope);
            model.InvoiceTitle_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceTitle, storeScope);
            model.InvoiceHeader_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceHeader, storeScope);
            model.InvoiceFooter_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceFooter, storeScope);
            model.PaymentTermDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentTermDays, storeScope);
            model.UnitId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnitId, storeScope);
            model.PaymentTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentTypeId, storeScope);
            model.InvoiceBankAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceBankAccountId, storeScope);
            model.UseOrderCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseOrderCurrency, storeScope);
            model.DiscountModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DiscountMode, storeScope);
            model.ContactModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContactMode, storeScope);
            model.SingleContactId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SingleContactId, storeScope);
            model.UseCompanyAsContact_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseCompanyAsContact, storeScope);
            model.ItemSyncModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductKey, storeScope);
            model.SalesAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccountId, storeScope);
            model.ServiceAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ServiceAccountId, storeScope);
            model.ShippingAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingAccountId, storeScope);
            model.PaymentFeeAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentFeeAccountId, storeScope);
            model.DiscountAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DiscountAccountId, storeScope);
            model.GiftCardAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GiftCardAccountId, storeScope);
            model.RoundingAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RoundingAccountId, storeScope);
            model.StandardTaxId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StandardTaxId, storeScope);
            model.ReducedTaxId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ReducedTaxId, storeScope);
            model.SpecialTaxId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SpecialTaxId, storeScope);
            model.ZeroTaxId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ZeroTaxId, storeScope);
            model.ExportTaxNote_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTaxNote, storeScope);
            model.CreatePayments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreatePayments, storeScope);
            model.DefaultPaymentBankAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultPaymentBankAccountId, storeScope);
            model.MarkOrdersPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkOrdersPaid, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.VoidCancelledOrders, storeScope);
            model.InvoiceEmailModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceEmailMode, storeScope);
            model.AddInvoiceToOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AddInvoiceToOrderNotes, storeScope);
            model.MarkAsSentInBexio_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkAsSentInBexio, storeScope);
            model.BexioSendSubject_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BexioSendSubject, storeScope);
            model.BexioSendMessage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BexioSendMessage, storeScope);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        return model;
    }
}

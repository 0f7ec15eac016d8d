/*
 * Drives the admin settings page of a Bexio accounting plugin in nopCommerce. The GET Configure
 * action builds the settings model for the active store scope and renders the plugin view. Several
 * POST handlers share the action name "Configure", and which one runs depends on the submit
 * button's form key: testconnection, connect, disconnect or reloadlists. Each handler saves
 * settings or calls the service, queues notifications and redirects back through Done. OAuth spans
 * two requests: Connect stores a state value on the current customer and redirects to the
 * authorization URL, and CallbackAuth reads, clears and checks that value before completing
 * authorization.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

public partial class BexioAccountingSettingsController : BaseAdminController
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IBexioAccountingService _bexioAccountingService;
    private readonly ICurrencyService _currencyService;
    private readonly IDateTimeHelper _dateTimeHelper;
    /// <summary>
    /// Carries the OAuth state value from Connect to CallbackAuth as a generic attribute of the
    /// current customer, so the callback has to arrive for the same customer account.
    /// </summary>
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly Nop.Core.Infrastructure.INopFileProvider _fileProvider;
    private readonly INotificationService _notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    /// <summary>
    /// Its register is refreshed after every successful POST Configure save, before the connection
    /// test.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;

    #endregion

    #region Ctor

    public BexioAccountingSettingsController(
        CurrencySettings currencySettings,
        ZENDATRALogger zendatraLogger,
        IBexioAccountingService bexioAccountingService,
        ICurrencyService currencyService,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IMessageTemplateService messageTemplateService,
        Nop.Core.Infrastructure.INopFileProvider fileProvider,
        INotificationService notificationService,
        IPaymentPluginManager paymentPluginManager,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        TestDataPlugin testDataPlugin)
    {
        _currencySettings = currencySettings;
        _zendatraLogger = zendatraLogger;
        _bexioAccountingService = bexioAccountingService;
        _currencyService = currencyService;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _messageTemplateService = messageTemplateService;
        _fileProvider = fileProvider;
        _notificationService = notificationService;
        _paymentPluginManager = paymentPluginManager;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _testDataPlugin = testDataPlugin;
    }

    #endregion

    #region Methods

    private const string PLUGIN_VIEW = "~/Plugins/MelveVo.BexioAccounting/Views/";

    /// <summary>
    /// Joins the plugin view root, the relative name and ".cshtml", e.g.
    /// "BexioAccountingSettings/BexioAccounting.Settings" becomes
    /// "~/Plugins/MelveVo.BexioAccounting/Views/BexioAccountingSettings/BexioAccounting.Settings.cshtml".
    /// </summary>
    private static string GetViewPath(string viewName) => PLUGIN_VIEW + viewName + ".cshtml";

    /// <summary>
    /// Every POST handler ends here with a redirect to the GET Configure action in the Admin area,
    /// so the page is rebuilt from saved settings and a browser refresh does not resubmit the form.
    /// </summary>
    private IActionResult Done() => RedirectToAction("Configure", "BexioAccountingSettings", new { area = "Admin" });

    /// <summary>
    /// The scope is the store id chosen in the admin scope switcher, 0 meaning all stores; the
    /// store is the one serving the current request, which can differ from the scope.
    /// </summary>
    private async Task<(int ActiveStoreScope, Store Store)> CurrentStoreScopeAsync()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        return (storeScope, store);
    }

    /// <summary>
    /// The value fixes the enum type and is handed to the nopCommerce ToSelectListAsync extension,
    /// which builds one item per enum member.
    /// </summary>
    private static async Task<IList<SelectListItem>> PrepareEnumSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum =>
        (await value.ToSelectListAsync()).ToList();
    /// <summary>
    /// Keeps a saved id visible in a dropdown whose loaded items lack it, e.g. items "12" and "15"
    /// with saved "20" gain "20 (not loaded)". Blank or "0" adds nothing, because "0" is the
    /// default entry CloneWithSelection inserts. The existing-item check ignores case.
    /// </summary>
    private static void AddSelectedAccount(IList<SelectListItem> items, string? selectedValue)
    {
        if (string.IsNullOrWhiteSpace(selectedValue) || selectedValue == "0" ||
            items.Any(item => string.Equals(item.Value, selectedValue, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem($"{selectedValue} (not loaded)", selectedValue));
    }

    /// <summary>
    /// Copies only Text and Value, so any Selected, Disabled or Group state on the source items is
    /// dropped. It then puts the default entry with value "0" first, e.g. [Ann/3] with "Select"
    /// becomes [Select/0, Ann/3].
    /// </summary>
    private static IList<SelectListItem> CloneWithSelection(IEnumerable<SelectListItem> items, string defaultText)
    {
        var result = items
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();

        result.Insert(0, new SelectListItem(defaultText, "0"));

        return result;
    }

    /// <summary>
    /// Maps a stored int back to the enum and returns the fallback for an undefined value such as
    /// 99. TEnum must have int as its underlying type, both for Enum.IsDefined with an int and for
    /// the unboxing cast through object.
    /// </summary>
    private static TEnum ToEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum =>
        Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;

    /// <summary>
    /// Returns warning messages only. The list is empty without any remote call when not connected,
    /// and holds at most one entry, because the first exception leaves the try block.
    /// </summary>
    private async Task<IList<string>> ReloadIntegrationListsAsync(
        BexioAccountingSettings settings,
        int storeScope,
        bool isConnected,
        IList<BexioTax> taxes)
    {
        var warnings = new List<string>();

        if (!isConnected)
        {
            return warnings;
        }

        try
        {
            var languages = await _bexioAccountingService.GetLanguagesAsync();
            // The sales taxes are requested only when the caller passed null; the assignment
            // changes the parameter, not the caller's list.
            taxes ??= (await _bexioAccountingService.GetSalesTaxesAsync(settings, storeScope)).Taxes;
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failed list load becomes a warning on
            // the page and not an error response.
            await _zendatraLogger.LogErrorAsync(ex);
            warnings.Add(ex.Message);
        }

        return warnings;
    }

    private async Task<ConfigurationModel> PrepareLegacyConfigurationModelAsync(int storeScope, Store store)
    {
        var settings = await _settingService.LoadSettingAsync<LegacySettings>(storeScope);
        // A non-blank access token forces the personal-token mode on the loaded object only;
        // nothing is saved here.
        if (!string.IsNullOrWhiteSpace(settings.AccessToken))
        {
            settings.ConnectionMode = ConnectionMode.PersonalAccessToken;
        }
        var isConnected = await _bexioAccountingService.IsConnectedAsync(settings, storeScope);
        // Taxes are fetched once here and passed on, so ReloadIntegrationListsAsync does not fetch
        // them again.
        var taxes = isConnected ? (await _bexioAccountingService.GetSalesTaxesAsync(settings, storeScope)).Taxes : new List<BexioTax>();
        var warnings = await ReloadIntegrationListsAsync(settings, storeScope, isConnected, taxes);

        // DefaultTaxLabel joins the name and value of the first tax flagged Default, e.g. "VAT"
        // and 8.1 give "VAT 8.1 %"; with no default tax both parts are null and the label is two
        // spaces and "%". Each _OverrideForStore flag is true only at a positive scope where a
        // store-specific value exists; at scope 0 the && skips the lookup.
        var model = new LegacyConfigurationModel
        {
            IsConnected = isConnected,
            DefaultTaxLabel = taxes.FirstOrDefault(x => x.Default == true)?.Name + " " + taxes.FirstOrDefault(x => x.Default == true)?.Value + " %",

            ConnectionModeId = (int)settings.ConnectionMode,
            ConnectionModeId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.ConnectionMode, storeScope),
            ClientId = settings.ClientId,
            ClientId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.ClientId, storeScope),
            ClientSecret = settings.ClientSecret,
            ClientSecret_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeScope),

            ExternalReference = settings.ExternalReference,
            ExternalReference_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.ExternalReference, storeScope),
            LanguageId = settings.LanguageId,
            LanguageId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.LanguageId, storeScope),
            SyncHubLocationId = settings.SyncHubLocationId,
            SyncHubLocationId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.SyncHubLocationId, storeScope),

            OrderStatusId = settings.OrderStatusId,
            OrderStatusId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.OrderStatusId, storeScope),

            InvoiceId = settings.InvoiceId,
            InvoiceId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.InvoiceId, storeScope),
            TaxId = settings.TaxId,
            TaxId_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.TaxId, storeScope),

            ModuleHandle = settings.ModuleHandle,
            ModuleHandle_OverrideForStore = storeScope > 0 &&
                await _settingService.SettingExistsAsync(settings, x => x.ModuleHandle, storeScope)
        };

        // The id goes back through ToEnum, so an id that no longer matches a ConnectionMode member
        // preselects PersonalAccessToken.
        model.AvailableConnectionModes = await PrepareEnumSelectListAsync(ToEnum(model.ConnectionModeId, ConnectionMode.PersonalAccessToken));

        // The users are requested whether or not the connection check passed.
        var users = await _bexioAccountingService.GetUsersAsync();
        model.AvailableExternalReferences = users
            .Select(user => new SelectListItem
            {
                Text = user.DisplayName,
                Value = user.Id.ToString()
            })
            .ToList();
        // The saved reference is added before cloning, so a placeholder for it survives the clone
        // and the "0" default still ends up first.
        AddSelectedAccount(model.AvailableExternalReferences, model.ExternalReference);
        model.AvailableExternalReferences = CloneWithSelection(
            model.AvailableExternalReferences,
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Integration.SelectDefault"));

        if (!isConnected)
        {
            // When not connected, the model is rebuilt with only the connection fields and the
            // mode list, so the integration values, tax label and reference list reach the view at
            // their defaults.
            model = new LegacyConfigurationModel
            {
                IsConnected = isConnected,
                ConnectionModeId = model.ConnectionModeId,
                ConnectionModeId_OverrideForStore = model.ConnectionModeId_OverrideForStore,
                ClientId = model.ClientId,
                ClientId_OverrideForStore = model.ClientId_OverrideForStore,
                ClientSecret = model.ClientSecret,
                ClientSecret_OverrideForStore = model.ClientSecret_OverrideForStore,
                AvailableConnectionModes = model.AvailableConnectionModes
            };
        }

        // Warnings are assigned after the possible rebuild so they are not lost with the discarded
        // model.
        model.SetupWarnings = warnings;

        return model;
    }

    /// <summary>
    /// Returns whether the client id or secret changed. It always forces personal-token mode
    /// whatever was posted, and records the old credentials and sync hub location before any
    /// property is overwritten.
    /// </summary>
    private async Task<bool> SaveConfigurationAsync(LegacyConfigurationModel model, IFormCollection form, int storeScope)
    {
        model.ConnectionModeId = (int)ConnectionMode.PersonalAccessToken;

        var settings = await _settingService.LoadSettingAsync<LegacySettings>(storeScope);
        var oldClientId = settings.ClientId;
        var oldClientSecret = settings.ClientSecret;
        var oldSyncHubLocationId = settings.SyncHubLocationId;

        settings.ConnectionMode = (ConnectionMode)model.ConnectionModeId;
        // These three values are reset on every save, and at scope 0 the full save below writes
        // the reset values.
        settings.BexioBaseUrl = null;
        settings.TokenUrl = null;
        settings.CheckForMissingData = false;
        settings.ExternalReference = model.ExternalReference;
        settings.LanguageId = model.LanguageId;
        settings.SyncHubLocationId = model.SyncHubLocationId;
        settings.OrderStatusId = model.OrderStatusId;
        settings.InvoiceId = model.InvoiceId;
        settings.TaxId = model.TaxId;
        settings.ModuleHandle = model.ModuleHandle;

        // Each call either writes the property (at scope 0 or when overridden) or removes its
        // store-specific value, so the store falls back to the all-stores value.
        await SaveSettingIfPresentAsync(settings, model.ConnectionModeId_OverrideForStore, x => x.ConnectionMode, storeScope);
        // The credentials are changed only when the form actually posted the field. Posted values
        // are trimmed and blanks become empty; an absent field keeps the loaded value and only
        // drops an existing store override.
        await SaveSettingIfPresentAsync(settings, form.ContainsKey("ClientId"), model.ClientId_OverrideForStore, x => x.ClientId, model.ClientId, string.Empty, storeScope);
        await SaveSettingIfPresentAsync(settings, form.ContainsKey("ClientSecret"), model.ClientSecret_OverrideForStore, x => x.ClientSecret, model.ClientSecret, string.Empty, storeScope);
        await SaveSettingIfPresentAsync(settings, model.ExternalReference_OverrideForStore, x => x.ExternalReference, storeScope);
        await SaveSettingIfPresentAsync(settings, model.LanguageId_OverrideForStore, x => x.LanguageId, storeScope);
        await SaveSettingIfPresentAsync(settings, model.SyncHubLocationId_OverrideForStore, x => x.SyncHubLocationId, storeScope);
        await SaveSettingIfPresentAsync(settings, model.OrderStatusId_OverrideForStore, x => x.OrderStatusId, storeScope);
        await SaveSettingIfPresentAsync(settings, model.InvoiceId_OverrideForStore, x => x.InvoiceId, storeScope);
        await SaveSettingIfPresentAsync(settings, model.TaxId_OverrideForStore, x => x.TaxId, storeScope);
        await SaveSettingIfPresentAsync(settings, model.ModuleHandle_OverrideForStore, x => x.ModuleHandle, storeScope);
        // With override false, these four are written back unchanged at scope 0 and have their
        // store-specific values deleted at a store scope.
        await SaveSettingIfPresentAsync(settings, false, x => x.IncomingOrderNumberExtensions, storeScope);
        await SaveSettingIfPresentAsync(settings, false, x => x.OrderStatusIdPaid, storeScope);
        await SaveSettingIfPresentAsync(settings, false, x => x.ProductsOwn, storeScope);
        await SaveSettingIfPresentAsync(settings, false, x => x.ZeroTaxId, storeScope);

        // The comparison is ordinal, so "abc" against "ABC" counts as changed, and so does a null
        // old id against an empty new one.
        var newCredentials =
            !string.Equals(oldClientId, settings.ClientId, StringComparison.Ordinal) ||
            !string.Equals(oldClientSecret, settings.ClientSecret, StringComparison.Ordinal);
        // The contact import flag is reset when the credentials change or when only the sync hub
        // location changes.
        var clearInitialImport =
            newCredentials ||
            !string.Equals(oldSyncHubLocationId, settings.SyncHubLocationId, StringComparison.Ordinal);

        if (newCredentials)
        {
            // The service cache is cleared only for new credentials, so results cached under the
            // old account are not reused.
            await _bexioAccountingService.ClearCacheAsync();
        }

        // Only the all-stores scope gets the full save of every property; at a store scope only
        // the per-property writes and deletes above take effect.
        if (storeScope == 0)
            await _settingService.SaveSettingAsync(settings, storeScope);
        if (clearInitialImport)
        {
            // The flag is written for the same scope with cache clearing off, like the
            // per-property saves, and the single ClearCacheAsync below then clears the cache once.
            await _settingService.SetSettingAsync(
                nameof(LegacySettings.InitialContactImportCompleted),
                false,
                storeScope,
                false);
        }

        await _settingService.ClearCacheAsync();
        // After saving, the mode counts as overridden exactly when a store scope is active.
        model.ConnectionModeId_OverrideForStore = storeScope > 0;

        return newCredentials;
    }

    /// <summary>
    /// Negative scopes do nothing. Scope 0 or an override saves through
    /// SaveSettingOverridablePerStoreAsync without clearing the cache; a positive scope without
    /// override deletes the store value.
    /// </summary>
    private async Task SaveSettingIfPresentAsync<TSettings, TPropType>(
        TSettings settings,
        bool overrideForStore,
        System.Linq.Expressions.Expression<Func<TSettings, TPropType>> keySelector,
        int storeScope) where TSettings : ISettings, new()
    {
        if (storeScope == 0 || overrideForStore)
        {
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, keySelector, overrideForStore, storeScope, false);
        }
        else if (storeScope > 0)
        {
            await _settingService.DeleteSettingAsync(settings, keySelector, storeScope);
        }
    }

    /// <summary>
    /// Only a lambda that reads a property directly, such as x =&gt; x.ClientId, gets the new value
    /// assigned; other shapes skip the assignment but still save the current value. For example "
    /// abc " is stored as "abc" and "   " as emptyValue.
    /// </summary>
    private async Task SaveSettingIfPresentAsync<TSettings, TPropType>(
        TSettings settings,
        bool fieldPresent,
        bool overrideForStore,
        System.Linq.Expressions.Expression<Func<TSettings, TPropType>> keySelector,
        string newValue,
        string emptyValue,
        int storeScope) where TSettings : ISettings, new()
    {
        if (fieldPresent)
        {
            if (keySelector.Body is System.Linq.Expressions.MemberExpression { Member: System.Reflection.PropertyInfo property })
            {
                property.SetValue(settings, string.IsNullOrWhiteSpace(newValue) ? emptyValue : newValue.Trim());
            }

            await SaveSettingIfPresentAsync(
                settings,
                overrideForStore,
                keySelector,
                storeScope);

            return;
        }

        // When the field was not posted, nothing is written at scope 0; at a store scope an
        // existing override is removed.
        if (storeScope > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeScope))
        {
            await _settingService.DeleteSettingAsync(settings, keySelector, storeScope);
        }
    }

    /// <summary>
    /// Clears LanguageId and TaxId when the stored id matches no fetched Id string, e.g. TaxId "14"
    /// against taxes 12 and 13 becomes empty. The save comes last, so any exception leaves the
    /// settings unchanged; it is logged and shown as an error notification.
    /// </summary>
    private async Task ReloadIntegrationListsInSettingsAsync(int storeScope)
    {
        try
        {
            var languages = await _bexioAccountingService.GetLanguagesAsync();
            var settings = await _settingService.LoadSettingAsync<LegacySettings>(storeScope);
            var taxes = (await _bexioAccountingService.GetSalesTaxesAsync(settings, storeScope)).Taxes;

            if (!languages.Any(language => language.Id.ToString() == settings.LanguageId))
                settings.LanguageId = string.Empty;
            if (!taxes.Any(tax => tax.Id.ToString() == settings.TaxId))
                settings.TaxId = string.Empty;
            await _settingService.SaveSettingAsync(settings, storeScope);
            await _settingService.ClearCacheAsync();
        }
        catch (Exception ex)
        {
            await _zendatraLogger.LogErrorAsync(ex);
            _notificationService.ErrorNotification(ex.Message);
        }
    }

    #endregion

    #region Configure

    /// <summary>
    /// The whole static cache is cleared after the model is prepared, so the clear affects later
    /// requests and not the model rendered here.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var (storeScope, store) = await GetActiveStoreScopeAsync();
        var model = await PrepareConfigurationModelAsync(storeScope, store);
        await AddLicenseWarningIfNeededAsync();

        await _staticCacheManager.ClearAsync();

        return View(GetViewPath("BexioAccountingSettings/BexioAccounting.Settings"), model);
    }

    /// <summary>
    /// An invalid model state re-runs the GET action without saving anything. Otherwise the
    /// settings are saved and the test register refreshed, and the connection is tested only when
    /// the save reports new credentials.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        var (storeScope, _) = await GetActiveStoreScopeAsync();
        var newCredentials = await SaveSettingsAsync(model, form, storeScope);
        await _testDataPlugin.RefreshRegisterAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
        if (newCredentials)
        {
            await TestApiConnectionAsync(storeScope);
        }

        return Done();
    }

    /// <summary>
    /// Saves first so the test uses the posted values, and tests whether or not the credentials
    /// changed; the model state is not checked here.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model, IFormCollection form)
    {
        var (storeScope, _) = await GetActiveStoreScopeAsync();
        await SaveSettingsAsync(model, form, storeScope);
        await TestApiConnectionAsync(storeScope);

        return Done();
    }

    /// <summary>
    /// Forces OAuth mode and, at a store scope, marks it as a store override so the mode is stored
    /// for that store. The settings are reloaded after saving, so the credentials check sees the
    /// values that were just written.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model, IFormCollection form)
    {
        var (storeScope, store) = await GetActiveStoreScopeAsync();

        model.ConnectionModeId = (int)ConnectionMode.OAuth;
        if (storeScope > 0)
            model.ConnectionModeId_OverrideForStore = true;
        await SaveSettingsAsync(model, form, storeScope);

        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.CredentialsRequired"));
            return Done();
        }

        // The stored value has the form "state|scope|ticks" in UTC, which is what CallbackAuth
        // splits and checks.
        var state = BexioHttpClient.CreateState();
        await _genericAttributeService.SaveAttributeAsync(
            await _workContext.GetCurrentCustomerAsync(),
            BexioAccountingDefaults.OAuthStateAttribute,
            $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
        var authorizationUrl = BexioHttpClient.BuildAuthorizationUrl(
            settings.ClientId,
            _bexioAccountingService.GetRedirectUri(store),
            state);

        return Redirect(authorizationUrl);
    }

    /// <summary>
    /// The saved state is read and then cleared before any check, so each state can be used once,
    /// and even an error or an invalid callback uses it up.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CallbackAuth(string code, string state, string error, string error_description)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var savedState = await _genericAttributeService.GetAttributeAsync<string>(customer, BexioAccountingDefaults.OAuthStateAttribute);
        await _genericAttributeService.SaveAttributeAsync<string>(customer, BexioAccountingDefaults.OAuthStateAttribute, null);

        // A provider error is reported as "error - description", or as the error code alone when
        // no description came.
        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(
                string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.Error"),
                    string.IsNullOrWhiteSpace(error_description) ? error : $"{error} - {error_description}"));
            return Done();
        }

        // A missing saved state splits into one part and fails the length check. Otherwise all
        // three parts must parse, the returned state must match ordinally, the age must not exceed
        // OAuthStateLifetime and a code must be present.
        var stateParts = (savedState ?? string.Empty).Split('|');
        if (stateParts.Length != 3 ||
            string.IsNullOrWhiteSpace(state) ||
            !string.Equals(stateParts[0], state, StringComparison.Ordinal) ||
            !int.TryParse(stateParts[1], out var storeScope) ||
            !long.TryParse(stateParts[2], out var stateTicks) ||
            DateTime.UtcNow - new DateTime(stateTicks, DateTimeKind.Utc) > BexioAccountingDefaults.OAuthStateLifetime ||
            string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.InvalidCallback"));
            return Done();
        }
        // A positive scope resolves its own store. Scope 0, or a store id that is not found, falls
        // back to the current store.
        var store = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        try
        {
            // The connected flag chooses a success or an error notification, each formatted with
            // the service message. Exceptions become error notifications and are not sent to the
            // plugin logger here.
            var (connected, message) = await _bexioAccountingService.CompleteAuthorizationAsync(storeScope, store, code);
            if (connected)
            {
                _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.Success"), message));
            }
            else
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.Error"), message));
            }
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return Done();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var (storeScope, _) = await GetActiveStoreScopeAsync();
        // A failure shows the service message as an error. On success a non-empty message is still
        // shown, as a warning after the success notification.
        var (success, message) = await _bexioAccountingService.DisconnectAsync(storeScope);
        if (!success)
        {
            _notificationService.ErrorNotification(message);
            return Done();
        }

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Account.Disconnect"));
        if (!string.IsNullOrEmpty(message))
            _notificationService.WarningNotification(message);

        return Done();
    }
    #endregion

    #region Integration

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        // Only the service cache is cleared; the lists reach the page through the model that the
        // redirected GET Configure builds after the clear.
        await _bexioAccountingService.ClearCacheAsync();
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.BexioAccounting.Integration.ReloadLists.Success"));

        return Done();
    }

    #endregion

    #region Legacy names

    // Names read by the first generation of this controller (ReloadIntegrationListsAsync,
    // PrepareLegacyConfigurationModelAsync, SaveConfigurationAsync, ReloadIntegrationListsInSettingsAsync),
    // whose bodies the actions no longer call.
    private class LegacySettings : BexioAccountingSettings
    {
        public string ExternalReference { get; set; }
        public string LanguageId { get; set; }
        public string SyncHubLocationId { get; set; }
        public string OrderStatusId { get; set; }
        public string InvoiceId { get; set; }
        public string TaxId { get; set; }
        public string ModuleHandle { get; set; }
        /// <summary>
        /// Both URLs are set to null by every SaveConfigurationAsync call.
        /// </summary>
        public string BexioBaseUrl { get; set; }
        public string TokenUrl { get; set; }
        public bool CheckForMissingData { get; set; }
        public string IncomingOrderNumberExtensions { get; set; }
        public string OrderStatusIdPaid { get; set; }
        public string ProductsOwn { get; set; }
        /// <summary>
        /// SaveConfigurationAsync writes false here for the saved scope when the credentials or the
        /// sync hub location change.
        /// </summary>
        public bool InitialContactImportCompleted { get; set; }
    }

    /// <summary>
    /// Extends the configuration model with integration fields, each paired with an
    /// _OverrideForStore flag that follows the same store-scope rules as the settings.
    /// </summary>
    private record LegacyConfigurationModel : ConfigurationModel
    {
        public string DefaultTaxLabel { get; set; }
        public string ExternalReference { get; set; }
        public bool ExternalReference_OverrideForStore { get; set; }
        /// <summary>
        /// Once prepared, the first entry is the localized default with value "0", followed by the
        /// users and any "(not loaded)" placeholder.
        /// </summary>
        public IList<SelectListItem> AvailableExternalReferences { get; set; }
        public string LanguageId { get; set; }
        public bool LanguageId_OverrideForStore { get; set; }
        public string SyncHubLocationId { get; set; }
        public bool SyncHubLocationId_OverrideForStore { get; set; }
        public string OrderStatusId { get; set; }
        public bool OrderStatusId_OverrideForStore { get; set; }
        public string InvoiceId { get; set; }
        public bool InvoiceId_OverrideForStore { get; set; }
        public string TaxId { get; set; }
        public bool TaxId_OverrideForStore { get; set; }
        public string ModuleHandle { get; set; }
        public bool ModuleHandle_OverrideForStore { get; set; }
    }

    #endregion
}

/// <summary>
/// Being extension methods, these are picked only when IBexioAccountingService has no instance
/// method of the same name and signature.
/// </summary>
internal static class LegacyBexioAccountingServiceExtensions
{
    // The first controller generation read these lists; the service offers neither, so asking for them fails.
    public static Task<IList<BexioLanguage>> GetLanguagesAsync(this IBexioAccountingService _) => throw new NotSupportedException();

    /// <summary>
    /// The expression body throws when the method is called rather than returning a faulted task,
    /// so the exception is raised at the call before any await.
    /// </summary>
    public static Task<IList<BexioUser>> GetUsersAsync(this IBexioAccountingService _) => throw new NotSupportedException();
}

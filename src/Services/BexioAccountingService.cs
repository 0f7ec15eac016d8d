/*
 * Connects store plugin settings to the Bexio API. It decides whether a store has credentials and
 * a connected company, builds connection objects that carry trimmed credentials and the stored
 * refresh token, and loads reference lists (taxes, currencies, units, languages, countries,
 * company profile) through a cache keyed per company. Refresh tokens live in the state service,
 * either under a store id or under store 0, and a save goes to whichever of those slots already
 * exists for the store. The checks build on each other: enabled-and-configured requires connected,
 * which requires credentials, and cached list loading returns empty lists without calling the API
 * unless connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Components;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents bexio accounting service.
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Fields
    
    private readonly EmailAccountSettings _emailAccountSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IAddressService _addressService;
    private readonly IBexioLogService _bexioLogService;
    private readonly IBexioOrderSyncService _bexioOrderSyncService;
    private readonly IBexioStateService _bexioStateService;
    private readonly ICustomerService _customerService;
    private readonly IDownloadService _downloadService;
    private readonly IEmailAccountService _emailAccountService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly IMessageTokenProvider _messageTokenProvider;
    private readonly INopFileProvider _fileProvider;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IWorkflowMessageService _workflowMessageService;
    private readonly BexioHttpClient _bexioHttpClient;
    private readonly BexioInvoiceBuilder _invoiceBuilder;
    /// <summary>
    /// Source of the license status and license message read by CheckLicenseAsync.
    /// </summary>
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Cached value of the showDebugInfo setting. It stays null until the first LogMessageAsync
    /// call, then keeps the first loaded value for the lifetime of this service instance.
    /// </summary>
    private bool? _logSetting;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="BexioAccountingService"/> class.
    /// </summary>
    /// <param name="emailAccountSettings">The email Account Settings.</param>
    /// <param name="zendatraLogger">The zendatra Logger.</param>
    /// <param name="addressService">The address Service.</param>
    /// <param name="logService">The bexio Log Service.</param>
    /// <param name="orderSyncService">The bexio Order Sync Service.</param>
    /// <param name="stateService">The bexio State Service.</param>
    /// <param name="customerService">The customer Service.</param>
    /// <param name="downloadService">The download Service.</param>
    /// <param name="emailAccountService">The email Account Service.</param>
    /// <param name="languageService">The language Service.</param>
    /// <param name="localizationService">The localization Service.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="messageTemplateService">The message Template Service.</param>
    /// <param name="messageTokenProvider">The message Token Provider.</param>
    /// <param name="fileProvider">The file Provider.</param>
    /// <param name="orderProcessingService">The order Processing Service.</param>
    /// <param name="orderService">The order Service.</param>
    /// <param name="settingService">The setting Service.</param>
    /// <param name="staticCacheManager">The static Cache Manager.</param>
    /// <param name="storeService">The store Service.</param>
    /// <param name="workflowMessageService">The workflow Message Service.</param>
    /// <param name="bexioHttpClient">The bexio Http Client.</param>
    /// <param name="invoiceBuilder">The invoice Builder.</param>
    /// <param name="vsn">The Test Data Plugin.</param>
    public BexioAccountingService(EmailAccountSettings emailAccountSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        IBexioLogService logService,
        IBexioOrderSyncService orderSyncService,
        IBexioStateService stateService,
        ICustomerService customerService,
        IDownloadService downloadService,
        IEmailAccountService emailAccountService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IMessageTemplateService messageTemplateService,
        IMessageTokenProvider messageTokenProvider,
        INopFileProvider fileProvider,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IWorkflowMessageService workflowMessageService,
        BexioHttpClient bexioHttpClient,
        BexioInvoiceBuilder invoiceBuilder,
        TestDataPlugin vsn)
    {
        _emailAccountSettings = emailAccountSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _bexioLogService = logService;
        _bexioOrderSyncService = orderSyncService;
        _bexioStateService = stateService;
        _customerService = customerService;
        _downloadService = downloadService;
        _emailAccountService = emailAccountService;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _messageTemplateService = messageTemplateService;
        _messageTokenProvider = messageTokenProvider;
        _fileProvider = fileProvider;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _workflowMessageService = workflowMessageService;
        _bexioHttpClient = bexioHttpClient;
        _invoiceBuilder = invoiceBuilder;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes to the plugin logger only when debug output is enabled. The ??= means settings are
    /// loaded at most once per instance, so later changes to showDebugInfo are not seen by an
    /// existing instance.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        //if setting show debug info, write the string to log
        if (_logSetting ??= (await _settingService.LoadSettingAsync<BexioAccountingSettings>()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Returns one semaphore per store id, created on first request with a single slot. Callers
    /// that wait on it before working on a store are serialized for that store, while different
    /// stores each get their own gate.
    /// </summary>
    protected static SemaphoreSlim GetStoreLock(int storeId) =>
        StoreSyncGates.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Returns null when the license is usable. For an expired or expired-trial license it returns
    /// the text to show, and it falls back to a fixed message when the provider's message is blank.
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        var licenseStatus = await _vsn.GetLicenseStatusAsync();
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            var message = await _vsn.GetMessageAboutLicenceAsync();
            return string.IsNullOrWhiteSpace(message)
                ? "Plugin license is not valid. Contact info@plugin-vendor.example"
                : message;
        }

        return null;
    }

    /// <summary>
    /// Adds a note to the order and returns the new note id, or 0 if the insert throws. The
    /// exception is swallowed, and it is logged only when debug output is on.
    /// </summary>
    protected async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false, int downloadId = 0)
    {
        try
        {
            // Notes hidden from the customer get a "Bexio :" prefix so staff can tell where they
            // came from. Notes shown to the customer keep the text unchanged.
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = displayToCustomer ? note : "Bexio :" + note,
                DisplayToCustomer = displayToCustomer,
                DownloadId = downloadId,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _orderService.InsertOrderNoteAsync(orderNote);
            return orderNote.Id;
        }
        catch (Exception e)
        {
            await LogMessageAsync($"Can not add note to order: {orderId} : {e.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Chooses the store scope a setting should be written to. For example, storeId 3 with its own
    /// override of the selected property returns 3, storeId 3 without an override returns 0, and
    /// storeId 0 always returns 0.
    /// </summary>
    protected async Task<int> GetSettingStoreAsync<TPropType>(BexioAccountingSettings settings, Expression<Func<BexioAccountingSettings, TPropType>> keySelector, int storeId)
    {
        if (storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId))
            return storeId;

        return 0;
    }

    /// <summary>
    /// Same scope rule as GetSettingStoreAsync, applied to the refresh-token state entry: the store
    /// id if that store already has its own entry, otherwise 0.
    /// </summary>
    protected async Task<int> GetRefreshTokenStoreAsync(int storeId)
    {
        if (storeId > 0 && await _bexioStateService.ValueExistsAsync(BexioAccountingDefaults.RefreshTokenStateName, storeId))
            return storeId;

        return 0;
    }

    /// <summary>
    /// Turns a null result into an empty string, so callers such as CreateConnectionAsync can call
    /// Trim without a null check.
    /// </summary>
    protected virtual async Task<string> GetRefreshTokenAsync(int storeId)
    {
        return await _bexioStateService.GetValueAsync<string>(BexioAccountingDefaults.RefreshTokenStateName, storeId, string.Empty, true) ?? string.Empty;
    }

    /// <summary>
    /// Writes the token to the store's own slot only if one already exists, otherwise to slot 0. A
    /// store without its own token therefore updates the shared token.
    /// </summary>
    protected virtual async Task SaveRefreshTokenAsync(int storeId, string refreshToken)
    {
        var stateStoreId = await GetRefreshTokenStoreAsync(storeId);
        await _bexioStateService.SetValueAsync(BexioAccountingDefaults.RefreshTokenStateName, refreshToken, stateStoreId);
    }

    /// <summary>
    /// Loads a list from the cache or from Bexio. If the store is not connected it returns an empty
    /// list with no error and makes no request. A failed request returns an empty list, the error
    /// and the raw response, and caches nothing, so the next call tries again. A successful
    /// response is cached for ListCacheMinutes.
    /// </summary>
    protected virtual async Task<(IList<T> Items, string Error, BexioResponse<List<T>> Response)> GetCachedListAsync<T>(
        BexioAccountingSettings settings,
        int storeId,
        CacheKey cacheKey,
        Func<BexioConnection, Task<BexioResponse<List<T>>>> request,
        params object[] keyParameters)
    {
        if (!await IsConnectedAsync(settings, storeId))
            return (new List<T>(), null, null);

        // The cache key starts with the trimmed company id, so lists from different Bexio
        // companies never mix. Extra parameters such as a date extend the key. Trim cannot hit a
        // null here because IsConnectedAsync has already required a non-blank CompanyId. A null
        // keyParameters array is treated as empty.
        var keys = new object[] { settings.CompanyId.Trim() }.Concat(keyParameters ?? []).ToArray();
        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, keys);
        key.CacheTime = BexioAccountingDefaults.ListCacheMinutes;

        // A cached empty list is not null and counts as a hit, so an empty successful result is
        // not fetched again until it expires.
        var cached = await _staticCacheManager.GetAsync(key, (List<T>)null);
        if (cached is not null)
            return (cached, null, null);

        var response = await request(await CreateConnectionAsync(settings, storeId));
        if (!response.IsSuccess)
            return (new List<T>(), response.Error, response);

        // Successful responses with null Data are stored as an empty list, which gives later calls
        // a cache hit instead of another request.
        var items = response.Data ?? [];
        await _staticCacheManager.SetAsync(key, items);

        return (items, null, null);
    }

    /// <summary>
    /// Languages list through the shared cached loader; GetCompanyListsAsync also uses it.
    /// </summary>
    protected virtual async Task<(IList<BexioLanguage> Items, string Error, BexioResponse<List<BexioLanguage>> Response)> GetLanguagesAsync(
        BexioAccountingSettings settings,
        int storeId) =>
        await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.LanguagesCacheKey,
            connection => _bexioHttpClient.GetLanguagesAsync(connection));

    /// <summary>
    /// Countries list through the shared cached loader; GetCompanyListsAsync uses it to resolve the
    /// company country code.
    /// </summary>
    protected virtual async Task<(IList<BexioCountry> Items, string Error, BexioResponse<List<BexioCountry>> Response)> GetCountriesAsync(
        BexioAccountingSettings settings,
        int storeId) =>
        await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.CountriesCacheKey,
            connection => _bexioHttpClient.GetCountriesAsync(connection));

    /// <summary>
    /// Loads every reference list in a fixed order: taxes, currencies, units, languages, countries,
    /// company profile. It stops at the first failure, returning a null result, an error prefixed
    /// with the list name (for example "units: ..."), and the failed response converted by Map.
    /// </summary>
    protected virtual async Task<(BexioCompanyLists Data, string Error, BexioResponse<object> Response)> GetCompanyListsAsync(
        BexioAccountingSettings settings,
        int storeId,
        DateTime date)
    {
        // The formatted date is part of the cache key, so tax lists for different dates are cached
        // separately.
        var taxes = await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.TaxesCacheKey,
            connection => _bexioHttpClient.GetSalesTaxesAsync(connection, date),
            BexioHttpClient.FormatDate(date));

        if (!string.IsNullOrEmpty(taxes.Error))
            return (null, "taxes: " + taxes.Error, Map<BexioTax>(taxes.Response));

        var currencies = await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.CurrenciesCacheKey,
            connection => _bexioHttpClient.GetCurrenciesAsync(connection));

        if (!string.IsNullOrEmpty(currencies.Error))
            return (null, "currencies: " + currencies.Error, Map<BexioCurrency>(currencies.Response));

        var units = await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.UnitsCacheKey,
            connection => _bexioHttpClient.GetUnitsAsync(connection));

        if (!string.IsNullOrEmpty(units.Error))
            return (null, "units: " + units.Error, Map<BexioIdName>(units.Response));

        var languages = await GetLanguagesAsync(settings, storeId);
        if (!string.IsNullOrEmpty(languages.Error))
            return (null, "languages: " + languages.Error, Map<BexioLanguage>(languages.Response));

        var countries = await GetCountriesAsync(settings, storeId);
        if (!string.IsNullOrEmpty(countries.Error))
            return (null, "countries: " + countries.Error, Map<BexioCountry>(countries.Response));

        var profile = await GetCachedListAsync(
            settings,
            storeId,
            BexioCacheKeys.CompanyProfileCacheKey,
            connection => _bexioHttpClient.GetCompanyProfilesAsync(connection));

        if (!string.IsNullOrEmpty(profile.Error))
            return (null, "company: " + profile.Error, Map<BexioCompanyProfile>(profile.Response));

        // Only the first company profile is used. With no profile, or a CountryId that matches no
        // country, CompanyCountryCode ends up null.
        var companyCountryId = profile.Items.FirstOrDefault()?.CountryId;

        // If the store is not connected, every list comes back empty with no error, so this still
        // succeeds with empty lists and a null country code.
        return (new BexioCompanyLists
        {
            Taxes = taxes.Items,
            Currencies = currencies.Items,
            Units = units.Items,
            Languages = languages.Items,
            Countries = countries.Items,
            CompanyCountryCode = countries.Items.FirstOrDefault(country => country.Id == companyCountryId)?.Iso2?.Trim()
        }, null, null);
    }

    #endregion

    #region Methods (IBexioAccountingService)
    
    /// <summary>
    /// Determines whether connection credentials are configured for the selected mode.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>True when credentials exist.</returns>
    public virtual async Task<bool> HasCredentialsAsync(BexioAccountingSettings settings, int storeId)
    {
        // A null settings object simply means no credentials.
        if (settings == null)
            return false;

        // OAuth mode needs a client id, a client secret and a stored refresh token. Any other mode
        // needs only a non-blank access token.
        if (settings.ConnectionMode == ConnectionMode.OAuth)
            return !string.IsNullOrWhiteSpace(settings.ClientId) &&
                   !string.IsNullOrWhiteSpace(settings.ClientSecret) &&
                   !string.IsNullOrWhiteSpace(await GetRefreshTokenAsync(storeId));

        return !string.IsNullOrWhiteSpace(settings.AccessToken);
    }

    /// <summary>
    /// Determines whether the plugin is connected to a Bexio company.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>True when company and user are stored.</returns>
    public virtual async Task<bool> IsConnectedAsync(BexioAccountingSettings settings, int storeId)
    {
        // The && chain short-circuits, so the refresh-token lookup in HasCredentialsAsync runs
        // only after CompanyId and a positive UserId are present.
        return settings != null &&
               !string.IsNullOrWhiteSpace(settings.CompanyId) &&
               settings.UserId > 0 &&
               await HasCredentialsAsync(settings, storeId);
    }

    /// <summary>
    /// Determines whether the plugin can be used for synchronization.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>True when plugin is enabled, sales account is selected and connected.</returns>
    public virtual async Task<bool> IsEnabledAndConfiguredAsync(BexioAccountingSettings settings, int storeId)
    {
        // The ?. with ?? false returns false for null settings before settings.SalesAccountId is
        // read, so that access is never reached with null.
        return (settings?.Enabled ?? false) &&
               settings.SalesAccountId > 0 &&
               await IsConnectedAsync(settings, storeId);
    }

    /// <summary>
    /// Determines whether a refresh token exists.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>True when a refresh token is stored.</returns>
    public virtual async Task<bool> HasRefreshTokenAsync(int storeId)
    {
        // A whitespace-only token counts as absent, the same rule HasCredentialsAsync uses.
        return !string.IsNullOrWhiteSpace(await GetRefreshTokenAsync(storeId));
    }

    /// <summary>
    /// Creates a Bexio connection object.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>A connection object.</returns>
    public virtual async Task<BexioConnection> CreateConnectionAsync(BexioAccountingSettings settings, int storeId)
    {
        // Every credential string is trimmed, and null credentials stay null. The
        // SaveRefreshTokenAsync delegate passes any token it receives to SaveRefreshTokenAsync for
        // this same storeId, so the token is stored in the store's existing slot or in slot 0.
        return new BexioConnection
        {
            StoreId = storeId,
            Mode = settings.ConnectionMode,
            AccessToken = settings.AccessToken?.Trim(),
            ClientId = settings.ClientId?.Trim(),
            ClientSecret = settings.ClientSecret?.Trim(),
            RefreshToken = (await GetRefreshTokenAsync(storeId)).Trim(),
            CompanyId = settings.CompanyId?.Trim(),
            UserId = settings.UserId,
            SaveRefreshTokenAsync = refreshToken => SaveRefreshTokenAsync(storeId, refreshToken)
        };
    }

    /// <summary>
    /// True only when both ids are non-blank and still differ after trimming and ignoring case. For
    /// example, "ABC " against "abc" is not another company, and a blank id on either side is never
    /// treated as another company.
    /// </summary>
    protected static bool IsOtherCompany(string companyId, BexioConnection connection) =>
        !string.IsNullOrWhiteSpace(companyId) &&
        !string.IsNullOrWhiteSpace(connection?.CompanyId) &&
        !string.Equals(companyId.Trim(), connection.CompanyId.Trim(), StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Only absolute https URIs pass; anything else, including null, relative or http links,
    /// becomes an empty string. A link that passes is normalized through AbsoluteUri and cut to
    /// MaxNetworkLinkLength.
    /// </summary>
    protected static string GetSafeNetworkLink(string networkLink)
    {
        if (!Uri.TryCreate(networkLink?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return string.Empty;

        return CommonHelper.EnsureMaximumLength(uri.AbsoluteUri, BexioAccountingDefaults.MaxNetworkLinkLength);
    }

    /// <summary>
    /// Builds the OAuth callback address from the store URL. A slash is added only when missing, so
    /// a URL with or without a trailing slash gives the same result. A null store or URL yields "/"
    /// followed by the callback path.
    /// </summary>
    public virtual string GetRedirectUri(Store store)
    {
        var url = store?.Url?.Trim() ?? string.Empty;
        if (!url.EndsWith('/'))
            url += "/";
        return url + BexioDefaults.OAuthCallbackPath;
    }
    
    #endregion
}

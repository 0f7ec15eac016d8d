/*
 * Adds this plugin's entries to the admin system warning list while it is being built. A non-empty
 * licence message from TestDataPlugin is added first as one warning. Then every store is checked
 * for an enabled OAuth connection whose access token has expired or will expire within the warning
 * window, and one warning is added per distinct token. Any exception from the token check is
 * swallowed, so a failing store or setting lookup does not stop the warning list from being
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.BexioAccounting;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly TestDataPlugin _vsn;


    public SystemWarningCreatedEventConsumer(ILocalizationService localizationService,
        ISettingService settingService, IStoreService storeService, TestDataPlugin vsn)
    {
        _localizationService = localizationService;
        _settingService = settingService;
        _storeService = storeService;
        _vsn = vsn;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // Display a message about the missing or expired license.
        var message = await _vsn.GetMessageAboutLicenceAsync();
        // An empty or null message means nothing to report. When a message exists, it is shown
        // without HTML encoding, so any markup in it is rendered.
        if (!string.IsNullOrEmpty(message))
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.Warning,
                Text = PluginLog.SystemName + " (module) " + message,
                DontEncode = true
            });

        try
        {
            await AddWarningIfTokenExpiredAsync(eventMessage);
        }
        catch
        {
        }
    }

    private async Task AddWarningIfTokenExpiredAsync(SystemWarningCreatedEvent eventMessage)
    {
        // Holds hashes of tokens already warned about, compared ordinally, so that stores whose
        // settings resolve to the same access token produce only one warning.
        var handledTokens = new HashSet<string>(StringComparer.Ordinal);
        var stores = await _storeService.GetAllStoresAsync();
        foreach (var store in stores)
        {
            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(store.Id);
            // Stores that are disabled, use a connection mode other than OAuth, or have no stored
            // token have nothing that can expire.
            if (!settings.Enabled || settings.ConnectionMode != ConnectionMode.OAuth ||
                string.IsNullOrWhiteSpace(settings.AccessToken))
                continue;

            var expiresOn = BexioConnection.GetTokenExpiresOnUtc(settings);
            // With TokenWarningDays set to 7, a token expiring in 10 days is skipped and one
            // expiring in 3 days is reported. The hash is added last, so a token is recorded only
            // once it passes the date checks. A token with no known expiry is skipped.
            if (!expiresOn.HasValue || expiresOn.Value > DateTime.UtcNow.AddDays(BexioAccountingDefaults.TokenWarningDays) ||
                !handledTokens.Add(BexioConnection.GetHash(settings.AccessToken)))
                continue;

            // An expiry at or before now counts as expired and produces a Fail-level warning; a
            // future expiry inside the window produces a Warning.
            var expired = expiresOn.Value <= DateTime.UtcNow;
            var messageTemplate = await _localizationService.GetResourceAsync(expired
                ? "Plugins.Misc.BexioAccounting.Warning.TokenExpired"
                : "Plugins.Misc.BexioAccounting.Warning.TokenExpiring");
            // The localized template receives the expiry date in the current culture's short date
            // format as its {0} placeholder.
            var message = string.Format(messageTemplate, expiresOn.Value.ToString("d"));

            // This warning keeps HTML encoding, because it includes the store name and the
            // localized text.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = expired ? SystemWarningLevel.Fail : SystemWarningLevel.Warning,
                Text = $"{PluginLog.SystemName}: {store.Name} - {message}",
                DontEncode = false
            });
        }
    }
}

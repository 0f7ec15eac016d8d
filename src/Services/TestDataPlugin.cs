using System.Text;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// The plug-in's licence client. It asks the licence server (address from the environment variable
/// BEXIO_LICENCE_URL; none set counts as refused). This client cannot verify a grant, so every answer
/// counts as refused: the status is TrialExpired without a serial number and Expired with one.
/// </summary>
public class TestDataPlugin
{
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private LicenseStatus? _status;

    public TestDataPlugin(ISettingService settingService, IStoreContext storeContext)
    {
        _settingService = settingService;
        _storeContext = storeContext;
    }

    private async Task<string> GetSerialNumberAsync() =>
        (await _settingService.LoadSettingAsync<BexioAccountingSettings>()).SerialNumber?.Trim() ?? string.Empty;

    /// <summary>Sends a request to the licence server and records why it was refused</summary>
    private async Task AskServerAsync(string action)
    {
        var url = Environment.GetEnvironmentVariable("BEXIO_LICENCE_URL");
        if (string.IsNullOrWhiteSpace(url))
        {
            _errors.Add("No licence server is configured.");
            return;
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonConvert.SerializeObject(new { product = PluginLog.SystemName, serialNumber = await GetSerialNumberAsync(), storeUrl = await GetStoreUrlAsync() });
            using var response = await client.PostAsync($"{url.TrimEnd('/')}/{action}", new StringContent(body, Encoding.UTF8, "application/json"));
            _errors.Add($"The licence server refused the request ({(int)response.StatusCode}).");
        }
        catch (Exception exception)
        {
            _errors.Add($"The licence server could not be reached: {exception.Message}");
        }
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_status is null)
        {
            var hasSerial = !string.IsNullOrEmpty(await GetSerialNumberAsync());
            await AskServerAsync(hasSerial ? "serial" : "trial");
            _status = hasSerial ? LicenseStatus.Expired : LicenseStatus.TrialExpired;
        }

        return _status.Value;
    }

    public async Task<string> GetMessageAboutLicenceAsync() => await GetLicenseStatusAsync() switch
    {
        LicenseStatus.TrialExpired => "The trial period of the Bexio Accounting plug-in has ended. Enter a serial number in the plug-in settings.",
        LicenseStatus.Expired => "The serial number of the Bexio Accounting plug-in was refused by the licence server.",
        _ => string.Empty
    };

    /// <summary>Checks the licence again, e.g. after the serial number was changed</summary>
    public async Task RefreshRegisterAsync()
    {
        _status = null;
        _errors.Clear();
        await GetLicenseStatusAsync();
    }

    public async Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();
        await AskServerAsync("trial/renew");
        return false;
    }

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;

    /// <summary>No trial period is granted, so there is no end date to show</summary>
    public string GetTrialPeriodEnd() => string.Empty;

    public bool HasErrors() => _errors.Any();

    public IEnumerable<string> GetErrors() => _errors;
}

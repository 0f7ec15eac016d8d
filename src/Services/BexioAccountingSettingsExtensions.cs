/*
 * Stores one JSON value per type and customer id in the setting store, resolving ISettingService
 * from the engine on each call. The key uses the type's short name. For example, type Foo and
 * customer 5 give "BexioAccountingSettings.Foo.5".
 */
using Newtonsoft.Json;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Per-customer values kept as JSON settings named "BexioAccountingSettings.{Type}.{customerId}"
/// </summary>
public static class BexioAccountingSettingsExtensions
{
    private static string GetKey<T>(int customerId) => $"{nameof(BexioAccountingSettings)}.{typeof(T).Name}.{customerId}";

    public static async Task<T> ReadJsonAsync<T>(this BexioAccountingSettings settings, int customerId)
    {
        var json = await EngineContext.Current.Resolve<ISettingService>().GetSettingByKeyAsync<string>(GetKey<T>(customerId), string.Empty);
        // A missing or blank setting yields default(T): null for a class, zero values for a
        // struct.
        return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
    }

    public static Task WriteJsonAsync<T>(this BexioAccountingSettings settings, int customerId, T value) =>
        EngineContext.Current.Resolve<ISettingService>().SetSettingAsync(GetKey<T>(customerId), JsonConvert.SerializeObject(value));
}

/*
 * Registers the plugin's services with the dependency injection container at application startup.
 * BexioHttpClient is registered as a typed HTTP client, and the plugin's services, builders and
 * factory are registered per request scope. Configure adds no middleware.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Factories;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // WithProxy applies the platform's proxy configuration to the typed client.
        services.AddHttpClient<BexioHttpClient>().WithProxy();

        services.AddScoped<IBexioAccountingService, BexioAccountingService>();
        services.AddScoped<IBexioOrderSyncService, BexioOrderSyncService>();
        services.AddScoped<IBexioLogService, BexioLogService>();
        services.AddScoped<IBexioTaxMappingService, BexioTaxMappingService>();
        services.AddScoped<IBexioStateService, BexioStateService>();
        services.AddScoped<BexioInvoiceBuilder>();
        services.AddScoped<BexioModelFactory>();
        services.AddScoped<TestDataPlugin>();

        // A factory is needed because the constructor takes a bool that the container cannot
        // supply, and each scope gets a new instance.
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// The platform orders startup classes by this value.
    /// </summary>
    public int Order => 3000;
}

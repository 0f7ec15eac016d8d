using BexioApi;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Web.Framework.Infrastructure;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The Bexio stand-in, started once on loopback; the plug-in's addresses point at it.</summary>
public static class BexioServer
{
    private static readonly Lazy<WebApplication> App = new(() =>
    {
        var app = Program.BuildApp(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First().TrimEnd('/');
        Environment.SetEnvironmentVariable("BEXIO_API_URL", url);
        Environment.SetEnvironmentVariable("BEXIO_AUTH_URL", url);
        Environment.SetEnvironmentVariable("BEXIO_LICENCE_URL", url + "/licence");
        return app;
    });

    public const string Token = "test-pat";

    public static string Url => App.Value.Urls.First().TrimEnd('/');

    public static BexioStore Store => App.Value.Services.GetRequiredService<BexioStore>();
}

/// <summary>The plug-in's services as NopStartup registers them, over the stand-in host services on a SQLite file of its own.</summary>
public sealed class PluginServices : IDisposable
{
    public PluginServices()
    {
        _ = BexioServer.Url;
        Folder = Path.Combine(Path.GetTempPath(), "bexio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        var configuration = new ConfigurationBuilder().Build();
        var services = new ServiceCollection();
        services.AddNopStandIn(configuration, Folder);
        new NopStartup().ConfigureServices(services, configuration);
        Root = services.BuildServiceProvider();
        EngineContext.Replace(new NopEngine(Root));
        NopStandIn.CreateHostTablesAsync(Root).GetAwaiter().GetResult();
        Root.GetRequiredService<MigrationManager>().ApplyUpMigrations(typeof(NopStartup).Assembly);
        Scope = Root.CreateScope();
    }

    public string Folder { get; }

    public ServiceProvider Root { get; }

    public IServiceScope Scope { get; }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    public Task InstallPluginAsync()
    {
        var plugin = ActivatorUtilities.CreateInstance<BexioAccountingPlugin>(Scope.ServiceProvider);
        //the descriptor from plugin.json, as the host's plug-in loader sets it
        plugin.PluginDescriptor = Newtonsoft.Json.JsonConvert.DeserializeObject<Nop.Services.Plugins.PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));
        return plugin.InstallAsync();
    }

    public void Dispose()
    {
        Scope.Dispose();
        Root.Dispose();
    }
}

/// <summary>The stand-in shop host with the plug-in loaded and installed, on a content root and SQLite file of its own; scheduler off.</summary>
public sealed class ShopHost : Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Nop.Web.Program>
{
    public ShopHost()
    {
        _ = BexioServer.Url;
        Folder = Path.Combine(Path.GetTempPath(), "bexio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    /// <summary>A host on the content root and database of an earlier one (its second start)</summary>
    public ShopHost(string folder)
    {
        _ = BexioServer.Url;
        Folder = folder;
    }

    public string Folder { get; }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseContentRoot(Folder);
        builder.UseSetting("Data:FilePath", Path.Combine(Folder, "nop.db"));
        builder.UseSetting("Scheduler:Enabled", "false");
    }

    /// <summary>A scope of the host's services (EngineContext points at this host).</summary>
    public IServiceScope CreateScope()
    {
        var scope = Services.CreateScope();
        EngineContext.Replace(new NopEngine(Services));
        return scope;
    }

    /// <summary>Posts a form as the admin's browser does, with the anti-forgery token of the admin layout.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> form)
    {
        var page = await client.GetStringAsync("/Admin");
        var match = System.Text.RegularExpressions.Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
        var fields = form.Append(new("__RequestVerificationToken", match.Groups[1].Value));
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }
}

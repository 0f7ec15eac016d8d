// Stand-in for the nopCommerce host: plug-in loading (plugin.json, assembly, descriptor, startups, consumers, tasks, application parts, views).
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Razor.Hosting;
using Newtonsoft.Json;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Infrastructure;

/// <summary>The one plug-in the host runs: its descriptor, assembly and startups.</summary>
public class PluginHost
{
    public PluginHost()
    {
        Descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));
        //already referenced by the host: load it by name, not a second copy from the file
        Assembly = Assembly.Load(Path.GetFileNameWithoutExtension(Descriptor.FileName));
        Descriptor.PluginType = Assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
        Startups = Assembly.GetTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
            .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order).ToList();
    }

    public PluginDescriptor Descriptor { get; }
    public Assembly Assembly { get; }
    public IList<INopStartup> Startups { get; }

    /// <summary>The plug-in instance, created through DI in the given scope (as nopCommerce's PluginDescriptor.Instance)</summary>
    public IPlugin CreateInstance(IServiceProvider serviceProvider)
    {
        var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, Descriptor.PluginType);
        plugin.PluginDescriptor = Descriptor;
        return plugin;
    }

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(this);
        services.AddSingleton(Descriptor);
        foreach (var startup in Startups)
            startup.ConfigureServices(services, configuration);

        //event consumers of the plug-in and of the host
        foreach (var type in Assembly.GetTypes().Concat(typeof(PluginHost).Assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
        {
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }

        //schedule tasks
        foreach (var type in Assembly.GetTypes().Where(type => typeof(IScheduleTask).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract))
            services.AddScoped(type);
    }

    /// <summary>Controllers and view components (assembly part) and the compiled views under ~/Plugins/{SystemName}/</summary>
    public void AddApplicationParts(ApplicationPartManager manager)
    {
        manager.ApplicationParts.Add(new AssemblyPart(Assembly));
        manager.ApplicationParts.Add(new PluginViewsPart(Assembly, "/Plugins/" + Descriptor.SystemName));
    }

    /// <summary>
    /// At start: installs the plug-in the first time; afterwards, when it is installed, applies its new migrations
    /// and updates it when its plugin.json version differs from the recorded one (none recorded counts as older)
    /// </summary>
    public async Task StartAsync(IServiceProvider serviceProvider)
    {
        var settingService = serviceProvider.GetRequiredService<ISettingService>();
        var installed = await settingService.GetSettingByKeyAsync<bool?>(InstalledSettingKey);
        if (installed is null)
            await InstallAsync(serviceProvider);
        else if (Descriptor.Installed = installed.Value)
        {
            ActivatorUtilities.GetServiceOrCreateInstance<MigrationManager>(serviceProvider).ApplyUpMigrations(Assembly);
            var version = await settingService.GetSettingByKeyAsync(VersionSettingKey, string.Empty);
            if (version != Descriptor.Version)
            {
                await CreateInstance(serviceProvider).UpdateAsync(version, Descriptor.Version);
                await settingService.SetSettingAsync(VersionSettingKey, Descriptor.Version);
            }
        }
    }

    public async Task InstallAsync(IServiceProvider serviceProvider)
    {
        ActivatorUtilities.GetServiceOrCreateInstance<MigrationManager>(serviceProvider).ApplyUpMigrations(Assembly);
        await CreateInstance(serviceProvider).InstallAsync();
        await SetInstalledAsync(serviceProvider, true);
    }

    public async Task UninstallAsync(IServiceProvider serviceProvider)
    {
        await CreateInstance(serviceProvider).UninstallAsync();
        ActivatorUtilities.GetServiceOrCreateInstance<MigrationManager>(serviceProvider).ApplyDownMigrations(Assembly);
        await SetInstalledAsync(serviceProvider, false);
    }

    /// <summary>nopCommerce keeps the installed plug-ins and their versions in App_Data/plugins.json; the stand-in keeps them in the database</summary>
    private string InstalledSettingKey => PluginService.InstalledSettingKeyPrefix + Descriptor.SystemName;

    public string VersionSettingKey => "PluginsInfo.Version." + Descriptor.SystemName;

    private async Task SetInstalledAsync(IServiceProvider serviceProvider, bool installed)
    {
        var settingService = serviceProvider.GetRequiredService<ISettingService>();
        await settingService.SetSettingAsync(InstalledSettingKey, installed);
        await settingService.SetSettingAsync(VersionSettingKey, installed ? Descriptor.Version : string.Empty);
        Descriptor.Installed = installed;
    }

    public void Configure(IApplicationBuilder application)
    {
        foreach (var startup in Startups)
            startup.Configure(application);
    }
}

/// <summary>Re-exposes the plug-in's compiled Razor views with their paths under the plug-in folder.</summary>
public class PluginViewsPart(Assembly assembly, string prefix) : ApplicationPart, IRazorCompiledItemProvider
{
    public override string Name => assembly.GetName().Name + ".Views";

    public IEnumerable<RazorCompiledItem> CompiledItems =>
        new RazorCompiledItemLoader().LoadItems(assembly).Select(item => new PrefixedItem(item, prefix + item.Identifier));

    private class PrefixedItem(RazorCompiledItem item, string identifier) : RazorCompiledItem
    {
        public override string Identifier => identifier;
        public override string Kind => item.Kind;
        public override IReadOnlyList<object> Metadata => item.Metadata;
        public override Type Type => item.Type;
    }
}

// Stand-in for nopCommerce: the host's service registrations (its DI registrar) and the installation of the host tables and sample data.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure;

public static class NopStandIn
{
    /// <summary>
    /// Registers the host services. The database is the SQLite file of the setting "Data:FilePath" (default App_Data/nop.db),
    /// relative to the content root, which is also the "~/" of INopFileProvider.
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton(new DataSettings { DataFilePath = Path.Combine(contentRoot, configuration["Data:FilePath"] ?? Path.Combine("App_Data", "nop.db")) });
        services.AddSingleton<NopDataProvider>();
        services.AddSingleton<MigrationManager>();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));

        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILogger, DefaultLogger>();
        // The publisher is scoped here, so consumers are resolved from the scope that publishes;
        // nopCommerce registers its event publisher as a singleton.
        services.AddScoped<IEventPublisher, EventPublisher>();

        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPluginService, PluginService>();

        //settings injected by type, loaded for the current store as nopCommerce's registrar does
        services.AddScoped(LoadSettings<EmailAccountSettings>);
        // Only these three setting types can be injected by type here, whereas nopCommerce's
        // registrar registers every ISettings implementation it finds.
        services.AddScoped(LoadSettings<WidgetSettings>);
        services.AddScoped(LoadSettings<CurrencySettings>);

        return services;
    }

    private static TSettings LoadSettings<TSettings>(IServiceProvider serviceProvider) where TSettings : ISettings, new()
    {
        var storeId = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
        return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>(storeId).GetAwaiter().GetResult();
    }

    /// <summary>Creates the table of every host entity (those of the Nop assembly) when missing, then seeds the sample data once</summary>
    public static async Task CreateHostTablesAsync(IServiceProvider serviceProvider)
    {
        var dataProvider = serviceProvider.GetRequiredService<NopDataProvider>();
        var createTable = typeof(NopDataProvider).GetMethod(nameof(NopDataProvider.CreateTableIfNotExists))!;
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(BaseEntity))))
            createTable.MakeGenericMethod(type).Invoke(dataProvider, null);

        await SeedAsync(serviceProvider);
    }

    /// <summary>
    /// The sample shop, when there is no store yet: store "Demo Shop", the admin (admin@example.com), languages English and German,
    /// the primary currency CHF, countries CH, DE, AT, FR and the default email account
    /// </summary>
    public static async Task SeedAsync(IServiceProvider serviceProvider)
    {
        async Task<T> insertAsync<T>(T entity) where T : BaseEntity
        {
            await serviceProvider.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);
            return entity;
        }

        if (serviceProvider.GetRequiredService<IRepository<Store>>().Table.Any())
            return;

        await insertAsync(new Store { Name = "Demo Shop", Url = "http://127.0.0.1:5000/" });
        await insertAsync(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Username = WebWorkContext.AdminEmail, Email = WebWorkContext.AdminEmail,
            FirstName = "John", LastName = "Smith", Active = true, CreatedOnUtc = DateTime.UtcNow
        });
        await insertAsync(new Language { LanguageCulture = "en-US", Published = true, DisplayOrder = 1 });
        await insertAsync(new Language { LanguageCulture = "de-CH", Published = true, DisplayOrder = 2 });
        var chf = await insertAsync(new Currency { CurrencyCode = "CHF", RoundingType = RoundingType.Rounding001 });
        foreach (var (name, two, order) in new[] { ("Switzerland", "CH", 1), ("Germany", "DE", 2), ("Austria", "AT", 3), ("France", "FR", 4) })
            await insertAsync(new Country { Name = name, TwoLetterIsoCode = two, Published = true, DisplayOrder = order });
        var emailAccount = await insertAsync(new EmailAccount { Email = "shop@example.com", DisplayName = "Demo Shop" });

        var settingService = serviceProvider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = chf.Id });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });
        await settingService.SaveSettingAsync(new TaxSettings { TaxBasedOn = TaxBasedOn.BillingAddress });
        //the shop's own texts that plug-ins read
        await serviceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All", ["Admin.Common.Deleted"] = "Deleted",
            ["Admin.Common.Select.DefaultItemText"] = "Select", ["Admin.Plugins.Saved"] = "The plugin has been saved."
        });
    }
}

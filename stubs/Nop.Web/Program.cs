// Stand-in for the nopCommerce host: the program (services, plug-in loading and installation, admin area routes, scheduler).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Infrastructure;

namespace Nop.Web;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        //as nopCommerce: scoped services may be resolved through the engine outside a request (install, tasks)
        builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

        var services = builder.Services;
        var pluginHost = new PluginHost();
        services.AddNopStandIn(builder.Configuration, builder.Environment.ContentRootPath);
        //as nopCommerce, whose models are not annotated: a non-nullable string is not implicitly required
        services.AddControllersWithViews(options =>
            {
                options.Filters.Add(new AutoValidateAntiforgeryTokenAttribute());
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            })
            .ConfigureApplicationPartManager(pluginHost.AddApplicationParts)
            //JSON with the names as declared (nopCommerce's DefaultContractResolver)
            .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
        //host views are in ~/Views/{controller}/ although the controllers are in the Admin area
        services.Configure<RazorViewEngineOptions>(options => options.AreaViewLocationFormats.Add("/Views/{1}/{0}.cshtml"));
        pluginHost.ConfigureServices(services, builder.Configuration);
        if (builder.Configuration.GetValue("Scheduler:Enabled", true))
            services.AddHostedService<TaskRunner>();

        var app = builder.Build();
        EngineContext.Replace(new NopEngine(app.Services));
        using (var scope = app.Services.CreateScope())
        {
            NopStandIn.CreateHostTablesAsync(scope.ServiceProvider).GetAwaiter().GetResult();
            pluginHost.StartAsync(scope.ServiceProvider).GetAwaiter().GetResult();
        }

        app.UseRouting();
        pluginHost.Configure(app);
        app.MapGet("/", () => Results.Redirect("/Admin"));
        app.MapAreaControllerRoute("admin", "Admin", "Admin/{controller=Home}/{action=Index}/{id?}");
        app.Run();
    }
}

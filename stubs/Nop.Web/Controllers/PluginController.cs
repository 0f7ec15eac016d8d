// Stand-in for the nopCommerce host: Configuration > Plugins (list, install, uninstall).
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Infrastructure;

namespace Nop.Web.Controllers;

public class PluginController(PluginHost pluginHost, INotificationService notificationService) : BaseAdminController
{
    public IActionResult List()
    {
        ViewBag.ConfigurationUrl = pluginHost.Descriptor.Installed ? pluginHost.CreateInstance(HttpContext.RequestServices).GetConfigurationPageUrl() : null;
        return View(pluginHost.Descriptor);
    }

    [HttpPost]
    public async Task<IActionResult> Install()
    {
        // Installs at once, whereas nopCommerce only marks the plug-in and installs it when the
        // application restarts.
        if (!pluginHost.Descriptor.Installed)
            await pluginHost.InstallAsync(HttpContext.RequestServices);
        notificationService.SuccessNotification("The plugin has been installed");
        return RedirectToAction("List");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall()
    {
        if (pluginHost.Descriptor.Installed)
            await pluginHost.UninstallAsync(HttpContext.RequestServices);
        notificationService.SuccessNotification("The plugin has been uninstalled");
        return RedirectToAction("List");
    }
}

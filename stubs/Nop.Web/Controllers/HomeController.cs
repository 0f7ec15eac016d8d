// Stand-in for the nopCommerce host: the admin home page, System > Warnings and the store-scope switch.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Controllers;

public class HomeController : BaseAdminController
{
    public IActionResult Index() => View();
}

public class CommonController(IEventPublisher eventPublisher) : BaseAdminController
{
    public async Task<IActionResult> SystemWarning()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }
}

public class SettingController(IGenericAttributeService genericAttributeService, IWorkContext workContext) : BaseAdminController
{
    /// <summary>Keeps the chosen store scope for the admin, as nopCommerce does (a generic attribute of the customer)</summary>
    [HttpPost]
    public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), WebStoreContext.StoreScopeAttribute, storeid);
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("Index", "Home");
    }
}

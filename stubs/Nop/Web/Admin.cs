// Stand-in for nopCommerce: Nop.Web admin area (BaseAdminController, CurrencyController, system warnings, OrderModel).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : BaseController { }

    /// <summary>Only named by the plug-in (as a using alias); it has no actions here.</summary>
    public partial class CurrencyController : BaseAdminController { }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public enum SystemWarningLevel { Warning, Fail }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public partial record OrderModel : BaseNopEntityModel { }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class MapperExtensionsNamespace { }
}

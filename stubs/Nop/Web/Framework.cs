// Stand-in for nopCommerce: Nop.Web.Framework (base controller, filters and attributes, model bases, grid helper, view component base, widget zones, admin menu).
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Returns a bare 403 in this stub; nopCommerce's BaseController redirects to the
        /// access-denied page instead.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(StatusCodes.Status403Forbidden);
    }

    /// <summary>Selects the action only for a form post that carries one of the given keys (submit button names).</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Refuses the request (403) unless IPermissionService grants the permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;

        public string PermissionSystemName { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(PermissionSystemName))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>Sets the named bool action parameter to whether the posted form has the given key.</summary>
    public sealed class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            if (request.HasFormContentType)
                context.ActionArguments[_actionParameterName] = request.Form.ContainsKey(_formKeyName);
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resource (the key itself without an engine).</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; set; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute { }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel { }

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public abstract partial record BaseSearchModel : BaseNopModel
    {
        protected BaseSearchModel() => Length = 10;

        public int Page => Start / Length + 1;
        public int PageSize => Length;
        public int Start { get; set; }
        public int Length { get; set; }

        /// <summary>Admin grid default page size (nopCommerce's AdminAreaSettings: 15).</summary>
        public void SetGridPageSize()
        {
            // Fixed at 15 in this stub; nopCommerce reads the page size and the page-size choices
            // from AdminAreaSettings.
            Start = 0;
            Length = 15;
        }
    }

    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            if (dataFillFunction?.Invoke() is { } models)
                await foreach (var model in models)
                    data.Add(model);

            listModel.Data = data;
            // This stub ignores searchModel and sets only RecordsTotal; nopCommerce also copies
            // the search model's Draw and sets RecordsFiltered to the same count.
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsBlock => "admin_order_details_block";
        public static string OrderDetailsButtons => "admin_order_details_buttons";
        public static string OrderListButtons => "admin_order_list_buttons";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>nopCommerce routes the client through its configured proxy; the stand-in has none.</summary>
        public static void WithProxy(this IHttpClientBuilder httpClientBuilder) { }
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem) => RootMenuItem = rootMenuItem;

        public AdminMenuItem RootMenuItem { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; }
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

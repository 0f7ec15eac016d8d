// Stand-in for the nopCommerce host: the widget zone view component, renders the active widget plug-ins of a zone.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Web.Infrastructure;

namespace Nop.Web.Components;

public record WidgetModel(string WidgetZone, object AdditionalData, IList<Type> Components);

public class WidgetViewComponent(PluginHost pluginHost, ISettingService settingService) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var components = new List<Type>();
        var widgetSettings = await settingService.LoadSettingAsync<WidgetSettings>();
        // Only the one hosted plug-in is checked, whereas nopCommerce asks every active widget
        // plug-in serving the zone.
        if (pluginHost.Descriptor.Installed && widgetSettings.ActiveWidgetSystemNames.Contains(pluginHost.Descriptor.SystemName)
            && pluginHost.CreateInstance(HttpContext.RequestServices) is IWidgetPlugin widget && (await widget.GetWidgetZonesAsync()).Contains(widgetZone))
            components.Add(widget.GetWidgetViewComponent(widgetZone));

        return View(new WidgetModel(widgetZone, additionalData, components));
    }
}

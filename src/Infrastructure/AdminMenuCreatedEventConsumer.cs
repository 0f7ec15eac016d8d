/*
 * Adds this plugin's entries to the admin menu each time the menu is built, but only for users
 * allowed to manage the Bexio accounting plugin. It finds the shared "Extensions" node under the
 * root, or creates it, and adds a plugin node whose title comes from the localization resources.
 * The Extensions children are then sorted by title. Four page links are added under the plugin
 * node: orders, configuration, logs, and a tools page that opens the tax mapping list.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;

public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // Without a root node there is nothing to attach to, so the handler returns and adds
        // nothing.
        if (eventMessage.RootMenuItem is null)
            return;

        // Users without the ManageBexioAccounting permission get no plugin menu entries at all,
        // not even the parent node.
        if (!await _permissionService.AuthorizeAsync(BexioAccountingPermissionProvider.ManageBexioAccounting))
            return;

        var rootNode = eventMessage.RootMenuItem;

        // Create parent "Extensions" node if it doesn't exist
        var extensionsNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Extensions");
        // The lookup matches only the exact SystemName "Extensions", so an existing node is reused
        // and shared with other plugins instead of being duplicated.
        if (extensionsNode is null)
        {
            extensionsNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Extensions",
                Title = "Extensions",
                IconClass = "far fa-dot-circle",
            };

            rootNode.ChildNodes.Add(extensionsNode);
        }

        // Create plugin-specific menu node
        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.BexioAccounting.Admin.Menu.Root"),
            Visible = true,
            SystemName = "MelveVo.BexioAccounting",
            IconClass = "fa-regular fa-record-vinyl"
        };

        extensionsNode.ChildNodes.Add(pluginMenuItem);

        // Sorting after the add places the plugin node alphabetically by its localized title. The
        // child links added below still show up, because the new list holds the same node objects.
        extensionsNode.ChildNodes = extensionsNode.ChildNodes.OrderBy(p => p.Title).ToList();

        // Orders page
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.BexioAccounting.Admin.Orders"),
            Url = "/Admin/BexioAccountingOrderSync/List",
            Visible = true,
            SystemName = "MelveVo.BexioAccounting.Orders",
            IconClass = "fa-dot-circle"
        });

        // Configuration page
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.BexioAccounting.Admin.Menu.Configuration"),
            Url = "/Admin/BexioAccountingSettings/Configure",
            Visible = true,
            SystemName = "MelveVo.BexioAccounting.Configuration",
            IconClass = "fa-dot-circle"
        });

        // Logs page
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.BexioAccounting.Admin.Logs"),
            Url = "/Admin/BexioAccountingLog/List",
            Visible = true,
            SystemName = "MelveVo.BexioAccounting.Logs",
            IconClass = "fa-dot-circle"
        });

        // The Tools entry points to the tax mapping list page.
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("MelveVo.BexioAccounting.Admin.Menu.Tools"),
            Url = "/Admin/BexioAccountingTaxMapping/List",
            Visible = true,
            SystemName = "MelveVo.BexioAccounting.Tools",
            IconClass = "fa-dot-circle"
        });
    }
}

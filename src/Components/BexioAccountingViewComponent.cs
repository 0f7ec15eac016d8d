/*
 * Renders Bexio controls into three admin widget zones: buttons on the order list, buttons on the
 * order details page, and a status block on the order details page. InvokeAsync returns empty
 * content for vendors and for any other zone, then dispatches by zone. The two order-details paths
 * each check a permission, load the order and its store's BexioAccountingSettings, and ask the
 * accounting service whether the plugin is enabled and configured. Sync records, refunds and log
 * counts come from the sync and log services and are shaped into a view model by
 * BexioModelFactory. A failure while rendering gives empty content and is logged only when
 * showDebugInfo is set.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Factories;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Components;

/// <summary>
/// Represents the Bexio accounting view component.
/// </summary>
[ViewComponent(Name = "BexioAccounting")]
public class BexioAccountingViewComponent : NopViewComponent
{
    #region Fields

    /// <summary>
    /// Used only in the two catch blocks, to log rendering errors when the store's showDebugInfo
    /// setting is on.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IBexioLogService _logService;
    private readonly IBexioAccountingService _bexioAccountingService;
    private readonly IBexioOrderSyncService _orderSyncService;
    private readonly IOrderService _orderService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly BexioModelFactory _modelFactory;

    #endregion

    #region Ctor

    public BexioAccountingViewComponent(ZENDATRALogger zendatraLogger,
        IGenericAttributeService genericAttributeService,
        IBexioLogService logService,
        IBexioAccountingService bexioAccountingService,
        IBexioOrderSyncService orderSyncService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IWorkContext workContext,
        BexioModelFactory modelFactory)
    {
        _zendatraLogger = zendatraLogger;
        _genericAttributeService = genericAttributeService;
        _logService = logService;
        _bexioAccountingService = bexioAccountingService;
        _orderSyncService = orderSyncService;
        _orderService = orderService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders the buttons for the native order details page.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the view component result.</returns>
    protected virtual async Task<IViewComponentResult> GetOrderDetailsButtonsAsync(int orderId)
    {
        // Requires order edit permission; each refusal below returns empty content rather than an
        // error, so the page still renders, just without the buttons.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderId);

        if (order is null)
            return Content(string.Empty);

        // Loaded for the order's store before the try block so the catch can still read
        // showDebugInfo.
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);

        if (!await _bexioAccountingService.IsEnabledAndConfiguredAsync(settings, order.StoreId))
            return Content(string.Empty);

        try
        {
            var sync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // Hides the buttons once the order has an invoice id and is Uploaded or Voided. An
            // order with no sync record, an invoice id of 0 or any other status still gets them;
            // for example, InvoiceId 0 with status Uploaded shows the buttons.
            if (sync is not null && sync.InvoiceId > 0 &&
                (sync.Status == BexioSyncStatus.Uploaded || sync.Status == BexioSyncStatus.Voided))
            {
                return Content(string.Empty);
            }

            return View("~/Plugins/MelveVo.BexioAccounting/Views/OrderDetailsButtons.cshtml", order.Id);
        }
        catch (Exception exception)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"BexioAccounting: Error rendering order details button for order {order.Id}, error: {exception.Message}");

            return Content(string.Empty);
        }
    }

    #endregion

    #region Invoke view component

    /// <summary>
    /// Invoke view component.
    /// </summary>
    /// <param name="widgetZone">The current widget zone.</param>
    /// <param name="additionalData">Additional parameters.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the view component result.</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData = null)
    {
        // Vendor accounts get no output from this component in any zone.
        if (await _workContext.GetCurrentVendorAsync() is not null)
            return Content(string.Empty);

        if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
        {
            // The list buttons need only view permission and are rendered without any
            // enabled-and-configured check.
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
                return Content(string.Empty);

            return View("~/Plugins/MelveVo.BexioAccounting/Views/OrderListButtons.cshtml");
        }

        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
        {
            // Expects the order model as additionalData; anything else, or a model with id 0,
            // renders nothing.
            if (additionalData is not OrderModel orderButtonsModel || orderButtonsModel.Id == 0)
                return Content(string.Empty);

            return await GetOrderDetailsButtonsAsync(orderButtonsModel.Id);
        }

        // From here only the details block remains; any other zone, or a missing order model,
        // gives empty content.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel orderModel || orderModel.Id == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderModel.Id);

        if (order is null)
            return Content(string.Empty);

        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
        // Computed before the try block so that a disabled plugin can still show an existing sync
        // record.
        var isEnabled = await _bexioAccountingService.IsEnabledAndConfiguredAsync(settings, order.StoreId);

        try
        {
            var sync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // The block appears when the plugin is enabled or a sync record already exists, so an
            // order's sync history stays visible after the plugin is disabled or unconfigured.
            if (!isEnabled && sync is null)
                return Content(string.Empty);

            var canEdit = await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT);
            var canViewLog = await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_LOG);
            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // Without a sync record, a bare model holding only the order numbers is used.
            // Otherwise the factory builds the model and is given the store name, which is null
            // when no store is found for the sync's StoreId.
            var model = sync is null
                ? new BexioOrderSyncModel { OrderId = order.Id, CustomOrderNumber = order.CustomOrderNumber }
                : await _modelFactory.PrepareSyncModelAsync(sync, order, (await _storeService.GetStoreByIdAsync(sync.StoreId))?.Name, refunds);

            model.IsEnabled = isEnabled;
            model.CanEdit = canEdit;
            model.CanViewLog = canViewLog;
            // The log count is queried only for users allowed to manage logs; everyone else sees
            // 0.
            model.LogCount = canViewLog ? await _logService.CountByOrderAsync(order.Id) : 0;

            // Each refund model is marked as editable only when the user can edit orders and the
            // plugin is enabled.
            foreach (var refund in refunds)
                model.Refunds.Add(await _modelFactory.PrepareRefundModelAsync(refund, canEdit && isEnabled));

            // Per-admin preference stored as a generic attribute on the current customer; it
            // defaults to true when never set.
            ViewBag.ManualSyncEnabled = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), BexioAccountingDefaults.ManualSyncEnabledAttribute, defaultValue: true);

            return View("~/Plugins/MelveVo.BexioAccounting/Views/OrderDetailsBlock.cshtml", model);
        }
        catch (Exception exception)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"BexioAccounting: Error rendering order block for order {order.Id}, error: {exception.Message}");

            return Content(string.Empty);
        }
    }

    #endregion
}

/*
 * Forwards nopCommerce order and shipment events to the Bexio accounting service, with one handler
 * per event type and no state beyond the two injected services. Placed, paid and refunded events
 * pass the order, plus the refunded amount, straight through. Status changes are narrowed to real
 * transitions into Cancelled or Complete. Shipment sent and delivered events both load the order
 * by the shipment's order id and call the same shipped handler.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting;

public class OrderEventConsumer : IConsumer<OrderPlacedEvent>, IConsumer<OrderPaidEvent>, IConsumer<OrderRefundedEvent>,
    IConsumer<OrderStatusChangedEvent>, IConsumer<ShipmentSentEvent>, IConsumer<ShipmentDeliveredEvent>
{
    private readonly IBexioAccountingService _bexioAccountingService;
    private readonly IOrderService _orderService;

    public OrderEventConsumer(IBexioAccountingService bexioAccountingService, IOrderService orderService)
    {
        _bexioAccountingService = bexioAccountingService;
        _orderService = orderService;
    }

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _bexioAccountingService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _bexioAccountingService.HandleOrderPaidAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        await _bexioAccountingService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        // Status-changed events that arrive without an order, or whose status did not actually
        // change, are dropped, so re-saving an order with the same status never triggers the
        // cancelled or completed handling.
        if (order == null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            return;

        // Only Cancelled and Complete are acted on; transitions into any other status fall through
        // and do nothing.
        if (order.OrderStatus == OrderStatus.Cancelled)
            await _bexioAccountingService.HandleOrderCancelledAsync(order);
        else if (order.OrderStatus == OrderStatus.Complete)
            await _bexioAccountingService.HandleOrderCompletedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        if (eventMessage.Shipment == null)
            return;

        // The shipment carries only an order id, so the order has to be loaded before the
        // accounting service can be called.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        await _bexioAccountingService.HandleOrderShippedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
    {
        if (eventMessage.Shipment == null)
            return;

        // Delivery reuses the shipped handler, so a shipment that is sent and later delivered
        // calls HandleOrderShippedAsync twice for the same order.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        await _bexioAccountingService.HandleOrderShippedAsync(order);
    }
}

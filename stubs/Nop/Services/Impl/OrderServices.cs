// Stand-in for nopCommerce: Nop.Services.Orders and Shipping (orders, notes, items, gift cards, shipments, order processing with its events).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Events;

namespace Nop.Services.Shipping
{
    public partial class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository)
        {
            _shipmentRepository = shipmentRepository;
        }

        public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null) =>
            await _shipmentRepository.GetAllAsync(query => query
                .Where(shipment => shipment.OrderId == orderId && (shipped == null || shipment.ShippedDateUtc.HasValue == shipped.Value))
                .OrderBy(shipment => shipment.CreatedOnUtc).ThenBy(shipment => shipment.Id));
    }
}

namespace Nop.Services.Orders
{
    public partial class GiftCardService : IGiftCardService
    {
        private readonly IRepository<GiftCard> _giftCardRepository;
        private readonly IRepository<GiftCardUsageHistory> _giftCardUsageHistoryRepository;

        public GiftCardService(IRepository<GiftCard> giftCardRepository, IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository)
        {
            _giftCardRepository = giftCardRepository;
            _giftCardUsageHistoryRepository = giftCardUsageHistoryRepository;
        }

        public virtual async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order) =>
            await _giftCardUsageHistoryRepository.GetAllAsync(query => query.Where(history => history.UsedWithOrderId == order.Id).OrderBy(history => history.Id));

        public virtual async Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => await _giftCardRepository.GetByIdAsync(giftCardId);
    }

    public partial class OrderService : IOrderService
    {
        private readonly IRepository<Address> _addressRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Address> addressRepository, IRepository<Customer> customerRepository, IRepository<Order> orderRepository,
            IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _addressRepository = addressRepository;
            _customerRepository = customerRepository;
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        /// <summary>Fills the stand-in's navigation properties (billing address, customer)</summary>
        protected virtual async Task<IList<Order>> FillAsync(IList<Order> orders)
        {
            foreach (var order in orders)
            {
                // nopCommerce's own Order stores only BillingAddressId and CustomerId and has no
                // such navigation properties. Here each read method fills them, with one address
                // lookup and one customer lookup per order.
                order.BillingAddress = await _addressRepository.GetByIdAsync(order.BillingAddressId);
                order.Customer = await _customerRepository.GetByIdAsync(order.CustomerId);
            }

            return orders;
        }

        public virtual async Task<Order> GetOrderByIdAsync(int orderId) =>
            await _orderRepository.GetByIdAsync(orderId) is { } order ? (await FillAsync([order]))[0] : null;

        public virtual async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
            await FillAsync(await _orderRepository.GetAllAsync(query => query.Where(order => orderIds.Contains(order.Id))));

        public virtual async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false)
        {
            var orders = await _orderRepository.GetAllPagedAsync(query =>
            {
                if (storeId > 0)
                    query = query.Where(order => order.StoreId == storeId);
                if (createdFromUtc.HasValue)
                    query = query.Where(order => createdFromUtc.Value <= order.CreatedOnUtc);
                if (createdToUtc.HasValue)
                    query = query.Where(order => createdToUtc.Value >= order.CreatedOnUtc);
                if (osIds?.Any() == true)
                    query = query.Where(order => osIds.Contains(order.OrderStatusId));
                if (psIds?.Any() == true)
                    query = query.Where(order => psIds.Contains(order.PaymentStatusId));
                if (ssIds?.Any() == true)
                    query = query.Where(order => ssIds.Contains(order.ShippingStatusId));

                return query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id);
            }, pageIndex, pageSize, getOnlyTotalCount, includeDeleted: false);

            await FillAsync(orders);
            return orders;
        }

        public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            await _orderNoteRepository.GetAllAsync(query => query
                .Where(note => note.OrderId == orderId)
                .OrderByDescending(note => note.CreatedOnUtc).ThenByDescending(note => note.Id));

        public virtual async Task InsertOrderNoteAsync(OrderNote orderNote) => await _orderNoteRepository.InsertAsync(orderNote);

        public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            await _orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId).OrderBy(item => item.Id));

        /// <summary>nopCommerce's "rate:amount;" list (invariant culture); at least one rate (0%)</summary>
        public virtual SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var taxRatesDictionary = new SortedDictionary<decimal, decimal>();
            foreach (var line in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var taxes = line.Split(':');
                if (taxes.Length == 2
                    && decimal.TryParse(taxes[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var taxRate)
                    && decimal.TryParse(taxes[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var taxValue))
                    taxRatesDictionary.TryAdd(taxRate, taxValue);
            }

            if (!taxRatesDictionary.Any())
                taxRatesDictionary.Add(decimal.Zero, decimal.Zero);

            return taxRatesDictionary;
        }

        public virtual async Task InsertOrderAsync(Order order) => await _orderRepository.InsertAsync(order);

        public virtual async Task UpdateOrderAsync(Order order) => await _orderRepository.UpdateAsync(order);

        public virtual async Task InsertOrderItemAsync(OrderItem orderItem) => await _orderItemRepository.InsertAsync(orderItem);
    }

    /// <summary>
    /// The order workflow as nopCommerce runs it: status changes raise OrderStatusChangedEvent, an order becomes Processing once
    /// paid or shipped and Complete once paid and delivered (or no shipping required); payments, refunds and shipments raise their events.
    /// </summary>
    public partial class OrderProcessingService : IOrderProcessingService
    {
        private readonly CurrencySettings _currencySettings;
        private readonly ICurrencyService _currencyService;
        private readonly IEventPublisher _eventPublisher;
        private readonly IOrderService _orderService;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;

        public OrderProcessingService(CurrencySettings currencySettings, ICurrencyService currencyService, IEventPublisher eventPublisher,
            IOrderService orderService, IRepository<Product> productRepository, IRepository<Shipment> shipmentRepository,
            IStoreContext storeContext, IWorkContext workContext)
        {
            _currencySettings = currencySettings;
            _currencyService = currencyService;
            _eventPublisher = eventPublisher;
            _orderService = orderService;
            _productRepository = productRepository;
            _shipmentRepository = shipmentRepository;
            _storeContext = storeContext;
            _workContext = workContext;
        }

        #region Utilities

        protected virtual async Task AddOrderNoteAsync(Order order, string note) =>
            await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        protected virtual async Task SetOrderStatusAsync(Order order, OrderStatus os)
        {
            var prevOrderStatus = order.OrderStatus;
            if (prevOrderStatus == os)
                return;

            order.OrderStatus = os;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order status has been changed to {os}");
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, prevOrderStatus));
        }

        /// <summary>Pending → Processing when paid/authorized or shipped; → Complete when paid and delivered or not to be shipped</summary>
        public virtual async Task CheckOrderStatusAsync(Order order)
        {
            if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            {
                order.PaidDateUtc = DateTime.UtcNow;
                await _orderService.UpdateOrderAsync(order);
            }

            if (order.OrderStatus == OrderStatus.Pending && (order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid
                || order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped or ShippingStatus.Delivered))
                await SetOrderStatusAsync(order, OrderStatus.Processing);

            if (order.OrderStatus is OrderStatus.Cancelled or OrderStatus.Complete || order.PaymentStatus != PaymentStatus.Paid)
                return;

            if (order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Delivered)
                await SetOrderStatusAsync(order, OrderStatus.Complete);
        }

        /// <summary>"rate:amount;" from the items' and the shipping's included tax</summary>
        protected virtual string GetTaxRates(IList<OrderItem> orderItems, Order order)
        {
            var taxRates = new SortedDictionary<decimal, decimal>();
            void add(decimal inclTax, decimal exclTax)
            {
                if (exclTax == 0)
                    return;
                var rate = Math.Round((inclTax / exclTax - 1) * 100, 2) / 1.000000000000000000000000000000000m; //without trailing zeros
                taxRates[rate] = taxRates.GetValueOrDefault(rate) + inclTax - exclTax;
            }

            foreach (var item in orderItems)
                add(item.PriceInclTax, item.PriceExclTax);
            add(order.OrderShippingInclTax, order.OrderShippingExclTax);
            add(order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax);

            return string.Concat(taxRates.Select(rate => $"{rate.Key.ToString(CultureInfo.InvariantCulture)}:{rate.Value.ToString(CultureInfo.InvariantCulture)};   "));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Places the order with its items: missing values default (store, customer, currency, statuses), the subtotals, tax, tax rates
        /// and total are computed from the items, shipping and payment fee; raises OrderPlacedEvent (and OrderPaidEvent when placed as paid)
        /// </summary>
        public virtual async Task<Order> PlaceOrderAsync(Order order, IList<OrderItem> orderItems)
        {
            // nopCommerce's PlaceOrderAsync takes a ProcessPaymentRequest, builds the order from
            // the customer's cart, runs the payment method and returns a PlaceOrderResult with
            // errors. This one stores the caller's order and items as given, with no cart, payment
            // or stock step.
            if (order.StoreId == 0)
                order.StoreId = (await _storeContext.GetCurrentStoreAsync()).Id;
            if (order.CustomerId == 0)
                order.CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id;
            if (string.IsNullOrEmpty(order.CustomerCurrencyCode))
                order.CustomerCurrencyCode = (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode;
            if (order.CurrencyRate == 0)
                order.CurrencyRate = 1;
            if (order.CreatedOnUtc == default)
                order.CreatedOnUtc = DateTime.UtcNow;
            if (order.OrderStatusId == 0)
                order.OrderStatus = OrderStatus.Pending;
            if (order.PaymentStatusId == 0)
                order.PaymentStatus = PaymentStatus.Pending;
            if (order.ShippingStatusId == 0)
            {
                var productIds = orderItems.Select(item => item.ProductId).ToList();
                var shipEnabled = (await _productRepository.GetAllAsync(query => query.Where(product => productIds.Contains(product.Id)))).Any(product => product.IsShipEnabled);
                order.ShippingStatus = shipEnabled ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired;
            }

            order.OrderSubtotalInclTax = orderItems.Sum(item => item.PriceInclTax);
            order.OrderSubtotalExclTax = orderItems.Sum(item => item.PriceExclTax);
            order.OrderTax = order.OrderSubtotalInclTax - order.OrderSubtotalExclTax + order.OrderShippingInclTax - order.OrderShippingExclTax
                + order.PaymentMethodAdditionalFeeInclTax - order.PaymentMethodAdditionalFeeExclTax;
            order.TaxRates ??= GetTaxRates(orderItems, order);
            order.OrderTotal = order.OrderSubtotalInclTax - order.OrderSubTotalDiscountInclTax + order.OrderShippingInclTax
                + order.PaymentMethodAdditionalFeeInclTax - order.OrderDiscount;

            await _orderService.InsertOrderAsync(order);
            if (string.IsNullOrEmpty(order.CustomOrderNumber))
            {
                order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
                await _orderService.UpdateOrderAsync(order);
            }

            foreach (var item in orderItems)
            {
                item.OrderId = order.Id;
                await _orderService.InsertOrderItemAsync(item);
            }

            await AddOrderNoteAsync(order, "Order placed");
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            await CheckOrderStatusAsync(order);
            if (order.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));

            return order;
        }

        public virtual bool CanMarkOrderAsPaid(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public virtual async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");

            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as paid");
            await CheckOrderStatusAsync(order);
            if (order.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }

        /// <summary>Ships the order's unsent shipment (one for the whole order is created when there is none); raises ShipmentSentEvent</summary>
        public virtual async Task<Shipment> ShipAsync(Order order)
        {
            // nopCommerce's ShipAsync takes one existing shipment and a notifyCustomer flag, and
            // throws when that shipment is already shipped. This one takes the order, picks its
            // first unsent shipment or creates one, and sends no customer notification.
            if (order.ShippingStatus == ShippingStatus.ShippingNotRequired)
                throw new NopException("This order doesn't require shipping");

            var shipment = (await _shipmentRepository.GetAllAsync(query => query.Where(item => item.OrderId == order.Id && item.ShippedDateUtc == null))).FirstOrDefault();
            if (shipment == null)
                await _shipmentRepository.InsertAsync(shipment = new Shipment { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });

            shipment.ShippedDateUtc = DateTime.UtcNow;
            await _shipmentRepository.UpdateAsync(shipment);

            if (order.ShippingStatus != ShippingStatus.Delivered)
                order.ShippingStatus = ShippingStatus.Shipped;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
            await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
            await CheckOrderStatusAsync(order);

            return shipment;
        }

        /// <summary>Marks the order's sent shipments as delivered; raises ShipmentDeliveredEvent for each</summary>
        public virtual async Task DeliverAsync(Order order)
        {
            // nopCommerce's DeliverAsync delivers a single shipment and sets the order's shipping
            // status to Delivered only once all its shipments are delivered. Here every sent,
            // undelivered shipment is delivered at once, and the order is set to Delivered before
            // the loop.
            var shipments = await _shipmentRepository.GetAllAsync(query => query.Where(item => item.OrderId == order.Id && item.ShippedDateUtc != null && item.DeliveryDateUtc == null));
            if (!shipments.Any())
                throw new NopException("This order has no shipment sent and not yet delivered");

            order.ShippingStatus = ShippingStatus.Delivered;
            await _orderService.UpdateOrderAsync(order);
            foreach (var shipment in shipments)
            {
                shipment.DeliveryDateUtc = DateTime.UtcNow;
                await _shipmentRepository.UpdateAsync(shipment);
                await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been delivered");
                await _eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
            }

            await CheckOrderStatusAsync(order);
        }

        /// <summary>Sets the order status to Complete (the admin's status change); raises OrderStatusChangedEvent</summary>
        public virtual async Task CompleteOrderAsync(Order order) => await SetOrderStatusAsync(order, OrderStatus.Complete);

        public virtual bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;

        public virtual async Task CancelOrderAsync(Order order)
        {
            // nopCommerce's CancelOrderAsync also takes a notifyCustomer flag and returns the
            // items' stock to inventory. This one only changes the status and adds notes.
            if (!CanCancelOrder(order))
                throw new NopException("Cannot do cancel for order.");

            await SetOrderStatusAsync(order, OrderStatus.Cancelled);
            await AddOrderNoteAsync(order, "Order has been cancelled");
        }

        /// <summary>
        /// nopCommerce's CanRefund also requires the order's payment plug-in to support refunds,
        /// and its RefundAsync runs that plug-in. Here both act as nopCommerce's offline refund
        /// does, and no payment method is asked.
        /// </summary>
        public virtual bool CanRefund(Order order) => order.OrderTotal != decimal.Zero && order.PaymentStatus == PaymentStatus.Paid;

        /// <summary>Refunds the whole order total offline; raises OrderRefundedEvent</summary>
        public virtual async Task RefundAsync(Order order)
        {
            if (!CanRefund(order))
                throw new NopException("You can't refund this order");

            await ProcessRefundAsync(order, order.OrderTotal);
        }

        /// <summary>
        /// As with CanRefund, nopCommerce also asks the payment plug-in whether it supports partial
        /// refunds. This check matches only its offline partial refund rule.
        /// </summary>
        public virtual bool CanPartiallyRefund(Order order, decimal amountToRefund) =>
            order.OrderTotal != decimal.Zero && amountToRefund > 0 && amountToRefund <= order.OrderTotal - order.RefundedAmount
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

        /// <summary>Refunds an amount offline; the payment status becomes Refunded once the total is refunded; raises OrderRefundedEvent</summary>
        public virtual async Task PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefund(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");

            await ProcessRefundAsync(order, amountToRefund);
        }

        protected virtual async Task ProcessRefundAsync(Order order, decimal amountToRefund)
        {
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as {(order.PaymentStatus == PaymentStatus.Refunded ? "refunded" : "partially refunded")}. Amount = {amountToRefund.ToString(CultureInfo.InvariantCulture)}");
            await CheckOrderStatusAsync(order);
            await _eventPublisher.PublishAsync(new OrderRefundedEvent(order, amountToRefund));
        }

        #endregion
    }
}

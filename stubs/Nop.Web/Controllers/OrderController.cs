// Stand-in for the nopCommerce host: Sales > Orders (list, order page with its actions, placing an order).
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, INotificationService notificationService,
    ICountryService countryService, IPaymentPluginManager paymentPluginManager, IRepository<Customer> customerRepository,
    IRepository<Address> addressRepository, IRepository<Product> productRepository) : BaseAdminController
{
    public IActionResult Index() => RedirectToAction("List");

    public async Task<IActionResult> List() => View(await orderService.SearchOrdersAsync());

    public async Task<IActionResult> Edit(int id)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { Deleted: false } order)
            return RedirectToAction("List");

        var items = new List<(OrderItem, Product)>();
        foreach (var item in await orderService.GetOrderItemsAsync(id))
            items.Add((item, await productRepository.GetByIdAsync(item.ProductId)));

        return View(new OrderPageModel(order, await customerRepository.GetByIdAsync(order.CustomerId), await addressRepository.GetByIdAsync(order.BillingAddressId),
            items, await orderService.GetOrderNotesByOrderIdAsync(id), new OrderModel { Id = id }));
    }

    /// <summary>The order page's buttons (nopCommerce: markorderaspaid, ship, deliver, change status, cancelorder, refundorderoffline, partiallyrefundorderoffline)</summary>
    [HttpPost]
    public async Task<IActionResult> Edit(int id, string operation, decimal amount)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return RedirectToAction("List");

        try
        {
            await (operation switch
            {
                "paid" => orderProcessingService.MarkOrderAsPaidAsync(order),
                "ship" => orderProcessingService.ShipAsync(order),
                "deliver" => orderProcessingService.DeliverAsync(order),
                "complete" => orderProcessingService.CompleteOrderAsync(order),
                "cancel" => orderProcessingService.CancelOrderAsync(order),
                "refund" when amount == order.OrderTotal => orderProcessingService.RefundAsync(order),
                "refund" => orderProcessingService.PartiallyRefundAsync(order, amount),
                _ => throw new ArgumentException($"Unknown operation '{operation}'")
            });
            notificationService.SuccessNotification($"Done: {operation}");
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction("Edit", new { id });
    }

    public async Task<IActionResult> Create()
    {
        ViewBag.Countries = (await countryService.GetAllCountriesAsync()).Select(country => new SelectListItem(country.Name, country.Id.ToString())).ToList();
        ViewBag.PaymentMethods = (await paymentPluginManager.LoadAllPluginsAsync())
            .Select(method => new SelectListItem(method.PluginDescriptor.FriendlyName, method.PluginDescriptor.SystemName)).ToList();
        return View(new OrderCreateModel { Items = Enumerable.Range(0, 3).Select(_ => new OrderCreateItemModel()).ToList() });
    }

    /// <summary>Places the order: customer by e-mail, billing address, products by SKU (created when new), prices incl. tax split by their rates</summary>
    [HttpPost]
    public async Task<IActionResult> Create(OrderCreateModel model)
    {
        var customer = customerRepository.Table.FirstOrDefault(customer => customer.Email == model.Email);
        if (customer == null)
            await customerRepository.InsertAsync(customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = model.Email, Username = model.Email, FirstName = model.FirstName, LastName = model.LastName,
                Active = true, CreatedOnUtc = DateTime.UtcNow
            });

        var address = new Address
        {
            FirstName = model.FirstName, LastName = model.LastName, Email = model.Email, Company = model.Company, Address1 = model.Address1,
            City = model.City, ZipPostalCode = model.ZipPostalCode, CountryId = model.CountryId, CreatedOnUtc = DateTime.UtcNow
        };
        await addressRepository.InsertAsync(address);

        // Item prices come from the form incl. tax and are split here, whereas nopCommerce derives
        // them from the catalogue; e.g. 10.80 at 8 gives exclTax 10.00 and adds 0.80 to the 8
        // entry.
        static decimal exclTax(decimal inclTax, decimal rate) => Math.Round(inclTax / (1 + rate / 100), 2);
        var taxRates = new SortedDictionary<decimal, decimal>();
        var orderItems = new List<OrderItem>();
        foreach (var item in model.Items.Where(item => !string.IsNullOrWhiteSpace(item.Name) && item.Quantity > 0))
        {
            var product = productRepository.Table.FirstOrDefault(product => product.Sku == item.Sku && !product.Deleted);
            if (product == null)
                await productRepository.InsertAsync(product = new Product { Name = item.Name, Sku = item.Sku, Price = item.UnitPriceInclTax, IsShipEnabled = true, Published = true });

            var priceInclTax = item.UnitPriceInclTax * item.Quantity;
            var orderItem = new OrderItem
            {
                ProductId = product.Id, Quantity = item.Quantity, UnitPriceInclTax = item.UnitPriceInclTax, UnitPriceExclTax = exclTax(item.UnitPriceInclTax, item.TaxRate),
                PriceInclTax = priceInclTax, PriceExclTax = exclTax(priceInclTax, item.TaxRate), AttributeDescription = string.Empty, AttributesXml = string.Empty
            };
            orderItems.Add(orderItem);
            taxRates[item.TaxRate] = taxRates.GetValueOrDefault(item.TaxRate) + orderItem.PriceInclTax - orderItem.PriceExclTax;
        }

        //shipping is taxed at the highest rate of the items
        var shippingRate = taxRates.Keys.DefaultIfEmpty(0).Max();
        var shippingExclTax = exclTax(model.ShippingInclTax, shippingRate);
        if (model.ShippingInclTax != 0)
            taxRates[shippingRate] = taxRates.GetValueOrDefault(shippingRate) + model.ShippingInclTax - shippingExclTax;

        //the processing service adds the subtotals, tax and total
        var order = await orderProcessingService.PlaceOrderAsync(new Order
        {
            CustomerId = customer.Id, BillingAddressId = address.Id, ShippingAddressId = address.Id, PaymentMethodSystemName = model.PaymentMethodSystemName,
            OrderShippingInclTax = model.ShippingInclTax, OrderShippingExclTax = shippingExclTax, ShippingMethod = model.ShippingInclTax != 0 ? "Ground" : null,
            TaxRates = string.Concat(taxRates.Select(rate => $"{rate.Key.ToString(CultureInfo.InvariantCulture)}:{rate.Value.ToString(CultureInfo.InvariantCulture)};   "))
        }, orderItems);
        notificationService.SuccessNotification($"Order #{order.CustomOrderNumber} has been placed");

        return RedirectToAction("Edit", new { id = order.Id });
    }
}

// Stand-in for the nopCommerce host: the models of the host's order pages (place an order, order page).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Web.Areas.Admin.Models.Orders;

namespace Nop.Web.Models;

public class OrderCreateModel
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string Address1 { get; set; }
    public string City { get; set; }
    public string ZipPostalCode { get; set; }
    public int CountryId { get; set; }
    public decimal ShippingInclTax { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public List<OrderCreateItemModel> Items { get; set; } = new();
}

public class OrderCreateItemModel
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public int Quantity { get; set; } = 1;
    public decimal UnitPriceInclTax { get; set; }
    public decimal TaxRate { get; set; }
}

public record OrderPageModel(Order Order, Customer Customer, Address BillingAddress, IList<(OrderItem Item, Product Product)> Items,
    IList<OrderNote> Notes, OrderModel WidgetModel);

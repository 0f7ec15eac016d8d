// Stand-in for nopCommerce: the Nop.Core.Domain entities, enums, settings and events that the plug-in uses.
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Orders
{
    public partial class Order : BaseEntity
    {
        /// <summary>
        /// This stub declares only a subset of nopCommerce's order columns; fields such as the
        /// order GUID are absent, so its mapped table has fewer columns too.
        /// </summary>
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? PickupAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public int OrderStatusId { get; set; }
        public int ShippingStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int CustomerTaxDisplayTypeId { get; set; }
        public string VatNumber { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public string TaxRates { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string CheckoutAttributeDescription { get; set; }
        public int CustomerLanguageId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string CaptureTransactionId { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public string ShippingMethod { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string CustomOrderNumber { get; set; }

        public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
        public PaymentStatus PaymentStatus { get => (PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
        public ShippingStatus ShippingStatus { get => (ShippingStatus)ShippingStatusId; set => ShippingStatusId = (int)value; }
        public TaxDisplayType CustomerTaxDisplayType { get => (TaxDisplayType)CustomerTaxDisplayTypeId; set => CustomerTaxDisplayTypeId = (int)value; }

        /// <summary>Not stock: navigation filled by the host when it loads the order; not a column.</summary>
        [NotMapped] public Address BillingAddress { get; set; }
        /// <summary>Not stock: navigation filled by the host when it loads the order; not a column.</summary>
        [NotMapped] public Customer Customer { get; set; }
    }

    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public partial class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributesXml { get; set; }
    }

    public partial class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public int DownloadId { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class GiftCard : BaseEntity
    {
        public string GiftCardCouponCode { get; set; }
    }

    public partial class GiftCardUsageHistory : BaseEntity
    {
        public int GiftCardId { get; set; }
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public partial class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order) => Order = order;
        public Order Order { get; }
    }

    public partial class OrderPaidEvent
    {
        public OrderPaidEvent(Order order) => Order = order;
        public Order Order { get; }
    }

    public partial class OrderRefundedEvent
    {
        public OrderRefundedEvent(Order order, decimal amount) { Order = order; Amount = amount; }
        public Order Order { get; }
        public decimal Amount { get; }
    }

    public partial class OrderStatusChangedEvent
    {
        public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus) { Order = order; PreviousOrderStatus = previousOrderStatus; }
        public Order Order { get; }
        public OrderStatus PreviousOrderStatus { get; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }
}

namespace Nop.Core.Domain.Shipping
{
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, Delivered = 40 }

    public partial class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class ShipmentSentEvent
    {
        public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }

    public partial class ShipmentDeliveredEvent
    {
        public ShipmentDeliveredEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }
}

namespace Nop.Core.Domain.Common
{
    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public partial class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class RewardPointsHistory : BaseEntity
    {
        public int Points { get; set; }
        public decimal UsedAmount { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public partial class Vendor : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Catalog
{
    public partial class Product : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public bool IsShipEnabled { get; set; }
        public decimal Price { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public partial class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        public int RoundingTypeId { get; set; }
        public RoundingType RoundingType { get => (RoundingType)RoundingTypeId; set => RoundingTypeId = (int)value; }
    }

    /// <summary>
    /// Only Rounding001 is defined in this stub; nopCommerce's RoundingType also has the coarser
    /// rounding options, so any other stored RoundingTypeId casts to an unnamed value here.
    /// </summary>
    public enum RoundingType { Rounding001 = 0 }

    public partial class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public interface ILocalizedEntity { }

    public partial class Language : BaseEntity
    {
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public partial class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public partial class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string AttachmentFilePath { get; set; }
        public string AttachmentFileName { get; set; }
        public int EmailAccountId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class MessageTemplate : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsActive { get; set; }
        public int EmailAccountId { get; set; }
        public bool LimitedToStores { get; set; }
    }

    public partial class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public class EmailAccountSettings : ISettings
    {
        public int DefaultEmailAccountId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public partial class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxBasedOn { BillingAddress = 1, ShippingAddress = 2, DefaultAddress = 3 }

    /// <summary>
    /// Only IncludingTax is defined in this stub; nopCommerce also has ExcludingTax, so any other
    /// CustomerTaxDisplayTypeId casts to an unnamed value here.
    /// </summary>
    public enum TaxDisplayType { IncludingTax = 0 }

    /// <summary>
    /// This stub carries three of nopCommerce's many tax settings, so any other tax setting has no
    /// property here.
    /// </summary>
    public class TaxSettings : ISettings
    {
        public TaxBasedOn TaxBasedOn { get; set; }
        public bool TaxBasedOnPickupPointAddress { get; set; }
        public int DefaultTaxAddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Taxes
{
    /// <summary>Placeholder: the plug-in imports this (non-stock) namespace without using a member of it.</summary>
    public static class TaxesNamespace { }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class SecurityNamespace { }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public partial class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public partial class Download : BaseEntity
    {
        public Guid DownloadGuid { get; set; }
        public bool UseDownloadUrl { get; set; }
        public string DownloadUrl { get; set; }
        public byte[] DownloadBinary { get; set; }
        public string ContentType { get; set; }
        public string Filename { get; set; }
        public string Extension { get; set; }
        public bool IsNew { get; set; }
    }
}

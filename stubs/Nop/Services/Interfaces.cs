// Stand-in for nopCommerce: the Nop.Services interfaces (only the members the plug-in calls) and StandardPermission.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
            where TEntity : BaseEntity, ILocalizedEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public interface ILocalizedEntityService
    {
        Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
            where T : BaseEntity, ILocalizedEntity;
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception);

        // Not stock: the plug-in passes a third int argument (always 0); it changes nothing here.
        void WarningNotification(string message, bool encode, int timeout) => WarningNotification(message, encode);
        void ErrorNotification(string message, bool encode, int timeout) => ErrorNotification(message, encode);
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
        Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);
        Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0);
        Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
    }

    public interface IWorkflowMessageService
    {
        Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
            string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null);
    }

    public sealed class Token
    {
        /// <summary>
        /// nopCommerce's Token also takes an optional flag that keeps its value from being
        /// HTML-encoded. This stub has only the key and the value.
        /// </summary>
        public Token(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public object Value { get; }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);

        // For the stand-in's order processing
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderItemAsync(OrderItem orderItem);
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);

        // For the stand-in host's order actions (nopCommerce: PlaceOrderAsync, ShipAsync, DeliverAsync, CancelOrderAsync, RefundOfflineAsync, ...)
        Task<Order> PlaceOrderAsync(Order order, IList<OrderItem> orderItems);
        Task<Shipment> ShipAsync(Order order);
        Task DeliverAsync(Order order);
        Task CompleteOrderAsync(Order order);
        Task CancelOrderAsync(Order order);
        Task RefundAsync(Order order);
        Task PartiallyRefundAsync(Order order, decimal amountToRefund);
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
        Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
    }

    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin { }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false);
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }
}

namespace Nop.Services.Media
{
    public interface IDownloadService
    {
        Task InsertDownloadAsync(Download download);
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    public partial class StandardPermission
    {
        public partial class Configuration
        {
            public const string MANAGE_SETTINGS = $"{nameof(Configuration)}.{nameof(MANAGE_SETTINGS)}";
            /// <summary>Not stock (stock has System.MANAGE_SYSTEM_LOG).</summary>
            public const string MANAGE_LOG = $"{nameof(Configuration)}.{nameof(MANAGE_LOG)}";
        }

        public partial class Orders
        {
            public const string ORDERS_VIEW = $"{nameof(Orders)}.{nameof(ORDERS_VIEW)}";
            public const string ORDERS_CREATE_EDIT_DELETE = $"{nameof(Orders)}.{nameof(ORDERS_CREATE_EDIT_DELETE)}";
            /// <summary>Not stock.</summary>
            public const string ORDERS_EDIT = $"{nameof(Orders)}.{nameof(ORDERS_EDIT)}";
        }
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// nopCommerce's IPaymentMethod declares the payment operations, such as processing, refunding
    /// and voiding. This one declares none, so a payment plug-in here is only an IPlugin.
    /// </summary>
    public interface IPaymentMethod : Nop.Services.Plugins.IPlugin { }

    public interface IPaymentPluginManager
    {
        Task<IList<IPaymentMethod>> LoadAllPluginsAsync();
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        Task<string> FormatMpnAsync(Product product, string attributesXml = null);
        Task<string> FormatGtinAsync(Product product, string attributesXml = null);
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null);
    }
}

namespace Nop.Services.Tax
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class TaxNamespace { }
}

namespace Nop.Services.Seo
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class SeoNamespace { }
}

namespace Nop.Services.Html
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class HtmlNamespace { }
}

namespace Nop.Services.ExportImport.Help
{
    /// <summary>Placeholder: the plug-in imports this namespace (and its parent) without using a member of it.</summary>
    public static class ExportImportHelpNamespace { }
}

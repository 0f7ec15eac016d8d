// Stand-in for nopCommerce: customers, addresses, generic attributes, currencies, countries, products, downloads, permissions, payment methods, plug-ins and schedule tasks.
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Services.Customers
{
    public partial class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;

        public CustomerService(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public virtual async Task<Customer> GetCustomerByIdAsync(int customerId) => await _customerRepository.GetByIdAsync(customerId);
    }

    public partial class RewardPointService : IRewardPointService
    {
        private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;

        public RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository)
        {
            _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
        }

        public virtual async Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId) =>
            await _rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryId);
    }
}

namespace Nop.Services.Common
{
    public partial class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public virtual async Task<Address> GetAddressByIdAsync(int addressId) => await _addressRepository.GetByIdAsync(addressId);
    }

    /// <summary>GenericAttribute rows keyed by entity id, key group (the entity type name) and key; values as invariant strings</summary>
    public partial class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        protected virtual async Task<GenericAttribute> GetAttributeAsync(BaseEntity entity, string key)
        {
            var keyGroup = entity.GetType().Name;
            // Rows are matched on entity id, key group and key only, with no store filter and no
            // storeId argument on either public method; nopCommerce's GetAttributeAsync and
            // SaveAttributeAsync take a storeId and match only that store's rows.
            return (await _genericAttributeRepository.GetAllAsync(query => query.Where(attribute =>
                    attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup)))
                .FirstOrDefault(attribute => attribute.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
        }

        public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var attribute = await GetAttributeAsync(entity, key);
            if (string.IsNullOrEmpty(attribute?.Value))
                return defaultValue;

            return typeof(TPropType) == typeof(string) ? (TPropType)(object)attribute.Value
                : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
        }

        /// <summary>An empty value deletes the attribute (as nopCommerce)</summary>
        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var valueStr = value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            var attribute = await GetAttributeAsync(entity, key);
            if (attribute != null && string.IsNullOrWhiteSpace(valueStr))
                await _genericAttributeRepository.DeleteAsync(attribute);
            else if (attribute != null)
            {
                attribute.Value = valueStr;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }
            else if (!string.IsNullOrWhiteSpace(valueStr))
                await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = valueStr });
        }
    }
}

namespace Nop.Services.Directory
{
    public partial class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        /// <summary>
        /// Takes no languageId, unlike nopCommerce's GetAllCountriesAsync, whose first argument is
        /// a languageId and whose showHidden comes second.
        /// </summary>
        public virtual async Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false) =>
            await _countryRepository.GetAllAsync(query => query.Where(country => showHidden || country.Published)
                .OrderBy(country => country.DisplayOrder).ThenBy(country => country.Name));

        public virtual async Task<Country> GetCountryByIdAsync(int countryId) => await _countryRepository.GetByIdAsync(countryId);
    }

    public partial class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public virtual async Task<Currency> GetCurrencyByIdAsync(int currencyId) => await _currencyRepository.GetByIdAsync(currencyId);
    }
}

namespace Nop.Services.Catalog
{
    /// <summary>Products have no attribute combinations here: SKU, MPN and GTIN are the product's own</summary>
    public partial class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository)
        {
            _productRepository = productRepository;
        }

        public virtual async Task<Product> GetProductByIdAsync(int productId) => await _productRepository.GetByIdAsync(productId);

        public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);

        public virtual Task<string> FormatMpnAsync(Product product, string attributesXml = null) => Task.FromResult(product?.ManufacturerPartNumber);

        public virtual Task<string> FormatGtinAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Gtin);
    }
}

namespace Nop.Services.Media
{
    public partial class DownloadService : IDownloadService
    {
        private readonly IRepository<Download> _downloadRepository;

        public DownloadService(IRepository<Download> downloadRepository)
        {
            _downloadRepository = downloadRepository;
        }

        public virtual async Task InsertDownloadAsync(Download download) => await _downloadRepository.InsertAsync(download);
    }
}

namespace Nop.Services.Security
{
    /// <summary>The one signed-in admin holds every permission</summary>
    public partial class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        /// <summary>
        /// Any non-empty permission name passes once the current customer is active; nopCommerce
        /// checks the name against the permission records of the customer's roles.
        /// </summary>
        public virtual async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            !string.IsNullOrEmpty(permissionSystemName) && (await _workContext.GetCurrentCustomerAsync())?.Active == true;
    }
}

namespace Nop.Services.Payments
{
    /// <summary>A payment method of the stand-in shop (no payment is processed)</summary>
    public partial class StandInPaymentMethod : BasePlugin, IPaymentMethod
    {
        public StandInPaymentMethod(string systemName, string friendlyName)
        {
            PluginDescriptor = new PluginDescriptor { Group = "Payment methods", SystemName = systemName, FriendlyName = friendlyName, Installed = true };
        }
    }

    public partial class PaymentPluginManager : IPaymentPluginManager
    {
        public static readonly (string SystemName, string FriendlyName)[] PaymentMethods =
            [("Payments.CashOnDelivery", "Cash On Delivery (COD)"), ("Payments.Manual", "Credit Card")];

        /// <summary>
        /// Always returns the same two methods as new instances, whether or not they are installed
        /// or enabled, and takes no customer, store or country filter, unlike nopCommerce's
        /// manager, which loads the installed payment plug-ins and can filter by those.
        /// </summary>
        public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync() =>
            Task.FromResult<IList<IPaymentMethod>>(PaymentMethods
                .Select(method => (IPaymentMethod)new StandInPaymentMethod(method.SystemName, method.FriendlyName)).ToList());

        public virtual async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            (await LoadAllPluginsAsync())
            .FirstOrDefault(method => method.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>
    /// The descriptors are those the host registers in the container (services.AddSingleton(descriptor));
    /// a plug-in's installed state is the setting "PluginsInfo.Installed.{SystemName}" (else the descriptor's own flag).
    /// </summary>
    public partial class PluginService : IPluginService
    {
        public const string InstalledSettingKeyPrefix = "PluginsInfo.Installed.";

        private readonly IEnumerable<PluginDescriptor> _pluginDescriptors;
        private readonly ISettingService _settingService;

        public PluginService(IEnumerable<PluginDescriptor> pluginDescriptors, ISettingService settingService)
        {
            _pluginDescriptors = pluginDescriptors;
            _settingService = settingService;
        }

        public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
        {
            var descriptor = _pluginDescriptors.FirstOrDefault(item => item.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)
                && (item.PluginType == null || typeof(TPlugin).IsAssignableFrom(item.PluginType)));
            if (descriptor == null)
                return null;

            descriptor.Installed = await _settingService.GetSettingByKeyAsync(InstalledSettingKeyPrefix + descriptor.SystemName, descriptor.Installed);
            return descriptor.Installed ? descriptor : null;
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public partial class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            string.IsNullOrWhiteSpace(type) ? null
                : (await _taskRepository.GetAllAsync(query => query.Where(task => task.Type == type).OrderByDescending(task => task.Id))).FirstOrDefault();

        public virtual async Task InsertTaskAsync(ScheduleTask task) => await _taskRepository.InsertAsync(task, false);

        public virtual async Task DeleteTaskAsync(ScheduleTask task) => await _taskRepository.DeleteAsync(task, false);
    }
}

// Stand-in for nopCommerce: the store and work contexts, IWebHelper, IStoreService, INopFileProvider and IDateTimeHelper.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;

namespace Nop.Services.Stores
{
    public partial class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public virtual async Task<IList<Store>> GetAllStoresAsync() =>
            await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.Id));

        public virtual async Task<Store> GetStoreByIdAsync(int storeId) => await _storeRepository.GetByIdAsync(storeId);
    }

    /// <summary>The current store: the one whose Url host is the request's host, else the first. The admin's store scope is a generic attribute of the customer.</summary>
    public partial class WebStoreContext : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private Store _cachedStore;

        public WebStoreContext(IGenericAttributeService genericAttributeService, IHttpContextAccessor httpContextAccessor,
            IStoreService storeService, IWorkContext workContext)
        {
            _genericAttributeService = genericAttributeService;
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
            _workContext = workContext;
        }

        public virtual async Task<Store> GetCurrentStoreAsync()
        {
            if (_cachedStore != null)
                return _cachedStore;

            var stores = await _storeService.GetAllStoresAsync();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            return _cachedStore = stores.FirstOrDefault(store => host != null && Uri.TryCreate(store.Url, UriKind.Absolute, out var url)
                && url.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase)) ?? stores.FirstOrDefault();
        }

        public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return 0;

            var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);
            // Unlike nopCommerce, which returns 0 whenever fewer than two stores exist, a shop
            // with one store returns that store's id here when the attribute names it.
            return storeId > 0 && await _storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
        }
    }
}

namespace Nop.Services.Customers
{
    /// <summary>One admin is always signed in: the customer with the admin e-mail, else the first active customer.</summary>
    public partial class WebWorkContext : IWorkContext
    {
        public const string AdminEmail = "admin@example.com";

        private readonly IRepository<Customer> _customerRepository;
        private Customer _cachedCustomer;

        public WebWorkContext(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public virtual async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var customers = await _customerRepository.GetAllAsync(query => query.Where(customer => customer.Active).OrderBy(customer => customer.Id), includeDeleted: false);
            return _cachedCustomer = customers.FirstOrDefault(customer => customer.Email == AdminEmail) ?? customers.FirstOrDefault();
        }

        /// <summary>
        /// Always null, so the admin never acts as a vendor; nopCommerce returns the current
        /// customer's active vendor.
        /// </summary>
        public virtual Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);
    }
}

namespace Nop.Services.Common
{
    public partial class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        /// <summary>The request's scheme, host and path base; without a request the current store's Url. Ends with a slash.</summary>
        public virtual string GetStoreLocation()
        {
            string location;
            if (_httpContextAccessor.HttpContext?.Request is { Host.HasValue: true } request)
                location = $"{request.Scheme}://{request.Host}{request.PathBase}";
            else
                location = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;

            return location.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Files and directories; "~/" is the host's content root.</summary>
    public partial class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root)
        {
            Root = root;
        }

        public string Root { get; }

        public virtual string Combine(params string[] paths)
        {
            if (paths.Length == 0)
                return string.Empty;

            var path = Path.Combine(paths.Skip(1).Select(part => part.TrimStart('/', '\\')).Prepend(paths[0]).ToArray());
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        public virtual void CreateDirectory(string path)
        {
            if (!DirectoryExists(path))
                Directory.CreateDirectory(path);
        }

        public virtual void DeleteDirectory(string path)
        {
            if (DirectoryExists(path))
                Directory.Delete(path, true);
        }

        public virtual void DeleteFile(string filePath)
        {
            if (FileExists(filePath))
                File.Delete(filePath);
        }

        public virtual bool DirectoryExists(string path) => Directory.Exists(path);

        public virtual bool FileExists(string filePath) => File.Exists(filePath);

        public virtual string GetFileName(string path) => Path.GetFileName(path);

        public virtual string[] GetFiles(string directoryPath, string searchPattern, bool topDirectoryOnly) =>
            Directory.GetFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public virtual DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public virtual string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/');
            var mapped = Combine(Root ?? string.Empty, path);
            return path.EndsWith('/') ? mapped.TrimEnd('/', '\\') + Path.DirectorySeparatorChar : mapped;
        }

        public virtual Task<byte[]> ReadAllBytesAsync(string filePath) =>
            FileExists(filePath) ? File.ReadAllBytesAsync(filePath) : Task.FromResult(Array.Empty<byte>());

        public virtual Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);
    }
}

namespace Nop.Services.Helpers
{
    /// <summary>The time zone is the setting DateTimeSettings.DefaultStoreTimeZoneId (a system time zone id), UTC when none.</summary>
    public partial class DateTimeHelper : IDateTimeHelper
    {
        public const string TimeZoneSettingKey = "DateTimeSettings.DefaultStoreTimeZoneId";

        private readonly ISettingService _settingService;

        public DateTimeHelper(ISettingService settingService)
        {
            _settingService = settingService;
        }

        public virtual async Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
        {
            // Only the store default is read; nopCommerce can instead use the customer's own time
            // zone when customers are allowed to set one.
            var timeZoneId = await _settingService.GetSettingByKeyAsync<string>(TimeZoneSettingKey);
            return !string.IsNullOrEmpty(timeZoneId) && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var timeZone) ? timeZone : TimeZoneInfo.Utc;
        }

        public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
        {
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            return sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(dt, sourceTimeZone);
        }

        public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
                return dt;

            return TimeZoneInfo.ConvertTime(dt, await GetCurrentTimeZoneAsync());
        }
    }
}

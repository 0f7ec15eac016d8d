// Stand-in for nopCommerce: Nop.Core helpers (contexts, CommonHelper, MimeTypes, NopException, paged lists, SelectAwait) and Nop.Core.Infrastructure (engine, file provider, startup).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength) =>
            string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string ApplicationPdf = "application/pdf";
        public const string TextCsv = "text/csv";
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
        bool HasNextPage { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            HasNextPage = (pageIndex + 1L) * pageSize < TotalCount;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
        public bool HasNextPage { get; }
    }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>Placeholder: the plug-in imports this namespace without using a member of it.</summary>
    public static class HttpExtensionsNamespace { }
}

namespace Nop.Core.Infrastructure
{
    public interface IEngine
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>Engine over the host's service provider: resolves from the current request, else the root.</summary>
    public class NopEngine(IServiceProvider serviceProvider) : IEngine
    {
        public T Resolve<T>() where T : class =>
            (serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? serviceProvider).GetService<T>();
    }

    public static class EngineContext
    {
        /// <summary>
        /// Current stays null in this stub until Replace is called, unlike nopCommerce, whose
        /// EngineContext.Current creates an engine on first read.
        /// </summary>
        public static IEngine Current { get; private set; }

        public static IEngine Replace(IEngine engine) => Current = engine;
    }

    public interface INopFileProvider
    {
        string Combine(params string[] paths);
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        void DeleteFile(string filePath);
        bool DirectoryExists(string path);
        bool FileExists(string filePath);
        string GetFileName(string path);
        string[] GetFiles(string directoryPath, string searchPattern, bool topDirectoryOnly);
        DateTime GetLastWriteTimeUtc(string path);
        string MapPath(string path);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task WriteAllBytesAsync(string filePath, byte[] bytes);
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace System.Linq
{
    /// <summary>nopCommerce's (Nop.Core) async projection over a plain sequence.</summary>
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

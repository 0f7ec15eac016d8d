// Stand-in for nopCommerce: System.Linq.AsyncIQueryableExtensions from Nop.Data (async query helpers over linq2db).
using System.Linq.Expressions;
using Nop.Core;
using LinqAsync = LinqToDB.Async.AsyncExtensions;

namespace System.Linq;

public static partial class AsyncIQueryableExtensions
{
    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
        predicate == null ? LinqAsync.FirstOrDefaultAsync(source) : LinqAsync.FirstOrDefaultAsync(source, predicate);

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
        predicate == null ? LinqAsync.CountAsync(source) : LinqAsync.CountAsync(source, predicate);

    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => LinqAsync.ToListAsync(source);

    public static async Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize,
        bool getOnlyTotalCount = false)
    {
        // This stub has no null check on source; nopCommerce returns an empty page when source is
        // null.
        var count = await source.CountAsync();
        if (getOnlyTotalCount)
            return new PagedList<TSource>(new List<TSource>(), pageIndex, pageSize, count);

        pageSize = Math.Max(pageSize, 1);
        var items = await source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize).ToListAsync();

        return new PagedList<TSource>(items, pageIndex, pageSize, count);
    }
}

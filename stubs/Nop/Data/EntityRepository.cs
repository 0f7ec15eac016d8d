// Stand-in for nopCommerce: Nop.Data.EntityRepository<TEntity>, the repository over linq2db and SQLite.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data;

/// <summary>
/// Entity repository. includeDeleted: false leaves out the rows whose bool Deleted property is set (nopCommerce's ISoftDeletedEntity).
/// Entity events are not published by the stand-in (publishEvent is accepted and ignored).
/// </summary>
public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private static readonly PropertyInfo _deletedProperty =
        typeof(TEntity).GetProperty("Deleted") is { PropertyType: var type } property && type == typeof(bool) ? property : null;

    private readonly NopDataProvider _dataProvider;
    private readonly IStaticCacheManager _staticCacheManager;

    public EntityRepository(NopDataProvider dataProvider, IStaticCacheManager staticCacheManager)
    {
        _dataProvider = dataProvider;
        _staticCacheManager = staticCacheManager;
    }

    public virtual IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

    protected virtual IQueryable<TEntity> AddDeletedFilter(IQueryable<TEntity> query, bool includeDeleted)
    {
        if (includeDeleted || _deletedProperty == null)
            return query;

        var entity = Expression.Parameter(typeof(TEntity));
        return query.Where(Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(entity, _deletedProperty)), entity));
    }

    public virtual async Task<TEntity> GetByIdAsync(int? id) =>
        id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value) : null;

    public virtual async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
    {
        async Task<IList<TEntity>> getAllAsync()
        {
            var query = AddDeletedFilter(Table, includeDeleted);
            return await (func != null ? func(query) : query).ToListAsync();
        }

        if (getCacheKey == null)
            return await getAllAsync();

        return await _staticCacheManager.GetAsync(getCacheKey(_staticCacheManager), getAllAsync);
    }

    public virtual async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true)
    {
        var query = AddDeletedFilter(Table, includeDeleted);

        return await (func != null ? func(query) : query).ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
    }

    public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var dataConnection = _dataProvider.CreateDataConnection();
        entity.Id = await dataConnection.InsertWithInt32IdentityAsync(entity);
    }

    public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var dataConnection = _dataProvider.CreateDataConnection();
        await dataConnection.UpdateAsync(entity);
    }

    public virtual async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var dataConnection = _dataProvider.CreateDataConnection();
        // This stub always removes the row, even for entities with a Deleted flag; nopCommerce
        // instead sets Deleted and updates the row for soft-deleted entities, in this overload and
        // in the list overload that calls it.
        await dataConnection.DeleteAsync(entity);
    }

    public virtual async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);

        foreach (var entity in entities)
            await DeleteAsync(entity, publishEvent);
    }

    public virtual async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        return await _dataProvider.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}

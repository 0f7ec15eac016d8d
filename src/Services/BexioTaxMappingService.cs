/*
 * Stores tax mappings and picks the one that best fits a store, country and customer type. Every
 * read goes through one cached, ordered list of all mappings, and paging and matching are done in
 * memory over that list. Insert, update and delete write through the repository and then clear the
 * tax mapping cache prefix, so the next read reloads the list.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the service to manage Bexio tax mappings
/// </summary>
public class BexioTaxMappingService : IBexioTaxMappingService
{
    #region Fields

    private readonly IRepository<BexioTaxMapping> _mappingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    #endregion

    #region Ctor

    public BexioTaxMappingService(
        IRepository<BexioTaxMapping> mappingRepository,
        IStaticCacheManager staticCacheManager)
    {
        _mappingRepository = mappingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Loads every mapping once under the all-mappings cache key, ordered by display order, store,
    /// country and customer type. Callers filter and page this list in memory.
    /// </summary>
    private async Task<IList<BexioTaxMapping>> GetAllMappingsAsync()
    {
        return await _mappingRepository.GetAllAsync(query =>
            query.OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.StoreId)
            .ThenBy(mapping => mapping.CountryId)
            .ThenBy(mapping => mapping.CustomerTypeId),
            _ => _staticCacheManager.PrepareKeyForDefaultCache(BexioCacheKeys.TaxMappingAllCacheKey), true);
    }

    #endregion

    #region Methods

    /// <returns>A task that contains the paged list of tax mappings</returns>
    public virtual async Task<IPagedList<BexioTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var mappings = await GetAllMappingsAsync();

        // Paging slices the cached list, so the default arguments return every mapping on one
        // page.
        return new PagedList<BexioTaxMapping>(mappings, pageIndex, pageSize);
    }

    /// <returns>A task that contains the tax mapping</returns>
    public virtual async Task<BexioTaxMapping> GetByIdAsync(int id)
    {
        // Id 0 means no mapping and returns null without a query.
        return id == 0 ? null : await _mappingRepository.GetByIdAsync(id);
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task InsertAsync(BexioTaxMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        await _mappingRepository.InsertAsync(mapping, false);
        // Clearing by prefix after the write drops the cached list, so GetAllAsync and
        // ResolveAsync see the change.
        await _staticCacheManager.RemoveByPrefixAsync(BexioCacheKeys.TaxMappingPrefix);
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task UpdateAsync(BexioTaxMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        await _mappingRepository.UpdateAsync(mapping, false);
        await _staticCacheManager.RemoveByPrefixAsync(BexioCacheKeys.TaxMappingPrefix);
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task DeleteAsync(BexioTaxMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        await _mappingRepository.DeleteAsync(mapping, false);
        await _staticCacheManager.RemoveByPrefixAsync(BexioCacheKeys.TaxMappingPrefix);
    }

    /// <returns>A task that contains the best matching tax mapping or null if none exists</returns>
    public virtual async Task<BexioTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness)
    {
        var mappings = await GetAllMappingsAsync();
        if (!mappings.Any())
            return null;

        var customerType = isBusiness ? CustomerType.Business : CustomerType.Private;
        // A store id or country id of 0 and CustomerType.Any act as wildcards that match any
        // input.
        var matchingMappings = mappings
            .Where(mapping =>
                (mapping.StoreId == 0 || mapping.StoreId == storeId) &&
                (mapping.CountryId == 0 || mapping.CountryId == countryId) &&
                (mapping.CustomerType == CustomerType.Any || mapping.CustomerType == customerType))
            .ToList();

        if (!matchingMappings.Any())
            return null;

        // The most specific mapping wins: a country match outranks a customer type match, which
        // outranks a store match. Ties go to the lower DisplayOrder, then the lower Id. For
        // example, for store 1, country 5 and a business customer, a mapping for country 5 with
        // any store and any type beats one for store 1 with any country.
        return matchingMappings
            .OrderByDescending(mapping => mapping.CountryId != 0)
            .ThenByDescending(mapping => mapping.CustomerType != CustomerType.Any)
            .ThenByDescending(mapping => mapping.StoreId != 0)
            .ThenBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .FirstOrDefault();
    }

    #endregion
}

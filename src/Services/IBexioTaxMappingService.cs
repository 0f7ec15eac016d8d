using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Bexio tax mapping service
/// </summary>
public interface IBexioTaxMappingService
{
    /// <summary>
    /// Get all mapping rules
    /// </summary>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>Mapping rules</returns>
    Task<IPagedList<BexioTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Get a mapping rule by identifier
    /// </summary>
    /// <param name="id">Mapping rule identifier</param>
    /// <returns>Mapping rule</returns>
    Task<BexioTaxMapping> GetByIdAsync(int id);

    /// <summary>
    /// Insert a mapping rule
    /// </summary>
    /// <param name="mapping">Mapping rule</param>
    Task InsertAsync(BexioTaxMapping mapping);

    /// <summary>
    /// Update a mapping rule
    /// </summary>
    /// <param name="mapping">Mapping rule</param>
    Task UpdateAsync(BexioTaxMapping mapping);

    /// <summary>
    /// Delete a mapping rule
    /// </summary>
    /// <param name="mapping">Mapping rule</param>
    Task DeleteAsync(BexioTaxMapping mapping);

    /// <summary>
    /// Resolve the mapping rule of the country and customer type
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="countryId">Country identifier</param>
    /// <param name="isBusiness">Whether the customer is business</param>
    /// <returns>Mapping rule</returns>
    Task<BexioTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness);
}

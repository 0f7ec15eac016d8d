using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;

public static class BexioCacheKeys
{
    public const string BexioPrefix = "MelveVo.BexioAccounting.Bexio.";

    /// <summary>All Bexio taxes (global)</summary>
    public static CacheKey TaxesCacheKey => new(
        $"{BexioPrefix}Taxes.{{0}}.{{1}}");

    /// <summary>All Bexio currencies (global)</summary>
    public static CacheKey CurrenciesCacheKey => new(
        $"{BexioPrefix}Currencies.{{0}}");

    /// <summary>All Bexio bank accounts (global)</summary>
    public static CacheKey BankAccountsCacheKey => new(
        $"{BexioPrefix}BankAccounts.{{0}}");

    /// <summary>All Bexio ledger accounts (global)</summary>
    public static CacheKey AccountsCacheKey => new(
        $"{BexioPrefix}Accounts.{{0}}");

    /// <summary>All Bexio units (global)</summary>
    public static CacheKey UnitsCacheKey => new(
        $"{BexioPrefix}Units.{{0}}");

    /// <summary>All Bexio payment types (global)</summary>
    public static CacheKey PaymentTypesCacheKey => new(
        $"{BexioPrefix}PaymentTypes.{{0}}");

    /// <summary>All Bexio languages (global)</summary>
    public static CacheKey LanguagesCacheKey => new(
        $"{BexioPrefix}Languages.{{0}}");

    /// <summary>All Bexio countries (global)</summary>
    public static CacheKey CountriesCacheKey => new(
        $"{BexioPrefix}Countries.{{0}}");

    /// <summary>Company profile by account number (global)</summary>
    public static CacheKey CompanyProfileCacheKey => new(
        $"{BexioPrefix}CompanyProfile.{{0}}");

    /// <summary>Bexio contact ID for a given customer GUID</summary>
    public static CacheKey ContactIdCacheKey => new(
        $"{BexioPrefix}ContactId.{{0}}.{{1}}");

    /// <summary>Bexio article ID for a given product GUID</summary>
    public static CacheKey ArticleIdCacheKey => new(
        $"{BexioPrefix}ArticleId.{{0}}.{{1}}");

    /// <summary>All tax mapping entries</summary>
    public const string TaxMappingPrefix = "MelveVo.BexioAccounting.TaxMapping.";
    public static CacheKey TaxMappingAllCacheKey => new(
        $"{TaxMappingPrefix}All");
}

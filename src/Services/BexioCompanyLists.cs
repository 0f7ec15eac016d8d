using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.BexioAccounting.Api;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public class BexioCompanyLists
{
    public IList<BexioTax> Taxes { get; set; } = new List<BexioTax>();
    public IList<BexioCurrency> Currencies { get; set; } = new List<BexioCurrency>();
    public IList<BexioIdName> Units { get; set; } = new List<BexioIdName>();
    public IList<BexioLanguage> Languages { get; set; } = new List<BexioLanguage>();
    public IList<BexioCountry> Countries { get; set; } = new List<BexioCountry>();
    public IList<BexioContact> Contacts { get; set; } = new List<BexioContact>();
    public string? CompanyCountryCode { get; set; }

    /// <summary>
    /// Whether a delivery country counts as "inside" the company country. With no company country,
    /// or one of the default domestic countries, any default domestic country counts as local.
    /// An unknown/empty country is never domestic.
    /// </summary>
    public bool IsDomestic(string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
            return false;

        var domesticCode = CompanyCountryCode?.Trim();
        if (string.IsNullOrEmpty(domesticCode) ||
            BexioAccountingDefaults.DomesticCountries.Contains(domesticCode, StringComparer.InvariantCultureIgnoreCase))
            return BexioAccountingDefaults.DomesticCountries.Contains(countryCode.Trim(), StringComparer.InvariantCultureIgnoreCase);

        return string.Equals(domesticCode, countryCode.Trim(), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Currency matching is by name, not id.
    /// </summary>
    public BexioCurrency? FindCurrency(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        return Currencies?.FirstOrDefault(currency => string.Equals(currency.Name?.Trim(), code.Trim(), StringComparison.InvariantCultureIgnoreCase));
    }

    public int? FindLanguageId(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        return Languages?.FirstOrDefault(language => string.Equals(language.Iso6391?.Trim(), code.Trim(), StringComparison.InvariantCultureIgnoreCase))?.Id;
    }

    /// <summary>
    /// Reverse lookup of <see cref="FindLanguageId"/>: the two-letter code for a language id.
    /// </summary>
    public string? FindLanguageCode(int? languageId)
    {
        if (languageId is null)
            return null;

        return Languages?.FirstOrDefault(language => language.Id == languageId.Value)?.Iso6391?.Trim().ToLowerInvariant();
    }

    public int? FindCountryId(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
            return null;

        return Countries?.FirstOrDefault(country => string.Equals(country.Iso2?.Trim(), iso.Trim(), StringComparison.InvariantCultureIgnoreCase))?.Id;
    }

    /// <summary>
    /// The unit to attach to article positions — the configured one, else a well-known name or the first unit in bexio.
    /// </summary>
    public int? ResolveUnitId(int unitId)
    {
        if (unitId > 0)
            return unitId;

        string[] preferredNames =
            { "stk", "stück", "pce", "pcs", "piece", "pieces", "st", "se", "item", "items" };
        var matched = Units?.FirstOrDefault(item => preferredNames.Contains(item.Name?.Trim().ToLowerInvariant()));

        return (matched ?? Units?.FirstOrDefault())?.Id;
    }

    /// <summary>
    /// Active sales tax at the given rate. Buy-side tax types are never charged on a customer invoice.
    /// </summary>
    public BexioTax? FindSalesTax(decimal rate)
        => Taxes?.Where(tax => tax.IsActive != false &&
                Math.Abs((tax.Value ?? -1m) - rate) < 0.0005m &&
                (string.IsNullOrWhiteSpace(tax.Type) ||
                    string.Equals(tax.Type, "sales_tax", StringComparison.InvariantCultureIgnoreCase)))
            .OrderBy(tax => tax.Id)
            .FirstOrDefault();

    /// <summary>
    /// The active 0% sales tax for exempt rows, preferring one whose code or name matches.
    /// </summary>
    public BexioTax? FindZeroTax()
        => Taxes?.Where(tax => tax.IsActive != false && (tax.Value ?? -1m) == 0m &&
                (string.IsNullOrWhiteSpace(tax.Type) || string.Equals(tax.Type, "sales_tax", StringComparison.InvariantCultureIgnoreCase)))
            .OrderBy(tax => tax.Code?.Contains("Norm", StringComparison.InvariantCultureIgnoreCase) == true ||
                tax.Name?.Contains("Norm", StringComparison.InvariantCultureIgnoreCase) == true ? 0 : 1)
            .ThenBy(tax => tax.Id)
            .FirstOrDefault();
}

/*
 * Turns a shop order into a Bexio invoice draft and a matching Bexio contact. BuildAsync sets the
 * document language and currency on the draft, asks DecideTaxAsync for the tax mode, and collects
 * amount lines through BuildLinesAsync, which reads the draft's Language and CurrencyRate and
 * writes errors and warnings back into it. It then maps each line rate to a Bexio tax id, converts
 * the lines to positions, and checks a simulated Bexio total against the order total before it
 * fills templates, dates and the invoice. Every failure is written to the draft and ends the build
 * early, so callers must check draft.Error before they read Invoice. PrepareContactAsync is
 * separate and builds the contact from the billing address.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Builds a Bexio invoice draft from an order. The decisions on tax mode, rounding and currency rate
/// are taken here so the posted total matches the shop.
/// </summary>
public class BexioInvoiceBuilder(
	CurrencySettings currencySettings,
	IAddressService addressService,
	IBexioTaxMappingService taxMappingService,
	ICountryService countryService,
	ICurrencyService currencyService,
	ICustomerService customerService,
	IGiftCardService giftCardService,
	ILanguageService languageService,
	ILocalizationService localizationService,
	IOrderService orderService,
	IPaymentPluginManager paymentPluginManager,
	IProductService productService,
	IRewardPointService rewardPointService,
	ISettingService settingService,
	IShipmentService shipmentService)
{
	/// <summary>
	/// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; in any letter case; ToPlainText runs it
	/// before tag stripping so the breaks survive as new lines.
	/// </summary>
	private static readonly Regex LineBreaks = new(@"<br\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	/// <summary>
	/// Matches any other tag, attributes included; its match is replaced by nothing.
	/// </summary>
	private static readonly Regex HtmlTags = new(@"<[^>]+>", RegexOptions.Compiled);

	#region Currency and rounding

	/// <summary>
	/// Outcome of DecideTaxAsync, which line rates, tax id resolution, position pricing and the
	/// total simulation all read. IsNet is true for every type except including, so exempt counts
	/// as net; code that must treat exempt differently checks IsExempt as well.
	/// </summary>
	public class TaxDecision
	{
		public string CountryCode { get; set; }
		public bool IsDomestic { get; set; }
		public bool IsBusiness { get; set; }
		/// <summary>
		/// Holds the plugin's own tax type constant; BuildAsync converts it with ToBexioMwstType
		/// only when the invoice is filled.
		/// </summary>
		public int MwstType { get; set; }
		public bool IsNet { get; set; }
		/// <summary>
		/// TaxId and AccountId are 0 when no tax mapping supplied them, and 0 means "use the
		/// configured fallback".
		/// </summary>
		public int TaxId { get; set; }
		public int AccountId { get; set; }
		public string TaxNote { get; set; }

		public bool IsExempt => MwstType == BexioAccountingDefaults.MwstTypeExempt;
	}

	/// <summary>
	/// Away-from-zero rounding gives 0.125 -&gt; 0.13, where the default banker's rounding would
	/// give 0.12.
	/// </summary>
	protected static decimal Round2(decimal value)
	{
		return Math.Round(value, 2, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Keeps six decimals for unit prices, currency rates and discount values, so dividing a line
	/// total by its quantity loses little before the amount is multiplied back.
	/// </summary>
	protected static decimal Round6(decimal value)
	{
		return Math.Round(value, 6, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Applies a currency round factor; a factor of 0.01 or less means a plain two-decimal rounding.
	/// </summary>
	public static decimal RoundToFactor(decimal value, decimal roundFactor)
	{
		// A factor of 0.01, zero or a negative factor takes the two-decimal path, which also
		// avoids a division by zero. With factor 0.05: 12.34 / 0.05 = 246.8 -> 247 -> 12.35.
		if (roundFactor <= 0.01M)
			return Round2(value);

		return Math.Round(value / roundFactor, MidpointRounding.AwayFromZero) * roundFactor;
	}

	internal static bool IsSwissRate(decimal value, decimal swissRate)
	{
		// Tolerance of 0.05 percentage points: a computed 4.98 counts as a rate of 5.00, while
		// 5.06 does not.
		return Math.Abs(value - swissRate) < 0.05M;
	}

	#endregion

	#region Formatting helpers

	public static bool IsPaid(Order order)
	{
		// A partially refunded order still counts as paid, so it gets no payment term and its
		// valid-to date equals the document date.
		return order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded;
	}

	/// <summary>
	/// Bexio rejects HTML with "Verwendetes HTML-Tag nicht erlaubt" even for a bare <c>&lt;br /&gt;</c>,
	/// so everything reaching Bexio is plain text; line breaks become new lines.
	/// </summary>
	public static string ToPlainText(string html)
	{
		// Null or blank input returns an empty string, not null, so callers can join or compare
		// the result directly.
		if (string.IsNullOrWhiteSpace(html))
			return string.Empty;

		// Steps in order: breaks to new lines, strip tags, then decode entities, so a decoded
		// "&lt;" is never stripped as a tag. Example: "A<br/> &amp; <b>B</b>" -> "A\n &amp; B" ->
		// "A\n & B" -> "A\n& B".
		var result = LineBreaks.Replace(html, "\n");
		result = HtmlTags.Replace(result, string.Empty);
		result = WebUtility.HtmlDecode(result);
		// Each line is trimmed and empty lines are dropped, so runs of breaks collapse into one.
		return string.Join("\n", result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
	}

	public static string JoinName(string first, string last)
	{
		// Null-safe on both sides; ("  Ann ", null) gives "Ann" and (null, null) gives an empty
		// string.
		return $"{first?.Trim()} {last?.Trim()}".Trim();
	}

	public static bool IsAmountPosition(BexioPosition position)
	{
		// Only custom and article positions carry quantity times price; discount positions and a
		// null position return false.
		return string.Equals(position?.Type, "KbPositionCustom", StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(position?.Type, "KbPositionArticle", StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// Bexio validates some fields by length even when the request can still be repaired. Cutting the value
	/// is more useful than failing an otherwise valid order.
	/// </summary>
	protected static string Cut(string text, int maxLength)
	{
		// Blank input becomes null rather than an empty string, and the value is trimmed before it
		// is cut.
		if (string.IsNullOrWhiteSpace(text))
			return null;
		return CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);
	}

	/// <summary>
	/// NOP stores the full street in Address1; Bexio keeps the house number in a separate field.
	/// </summary>
	public static (string Street, string HouseNumber) SplitStreet(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
			return (null, null);

		// Collapsing whitespace lets both patterns below rely on single spaces.
		line = Regex.Replace(line.Trim(), @"\s+", " ");
		// Trailing number form: "Bahnhofstrasse 12a" -> ("Bahnhofstrasse", "12a"), and "Main Road
		// 3 - 5" -> number "3-5" once the spaces are removed. The lazy street group is anchored by
		// $, so the number must reach the end of the line.
		var match = Regex.Match(line, @"^(?<street>.+?)\s+(?<number>\d+[a-zA-Z]?(?:\s*[-/]\s*\d+[a-zA-Z]?)?)$");
		if (match.Success)
			return (match.Groups["street"].Value.Trim(), match.Groups["number"].Value.Replace(" ", string.Empty));

		// Leading number form: "12 Rue de Lyon" -> ("Rue de Lyon", "12").
		match = Regex.Match(line, @"^(?<number>\d+[a-zA-Z]?(?:\s*[-/]\s*\d+[a-zA-Z]?)?)\s+(?<street>.+)$");
		if (match.Success)
			return (match.Groups["street"].Value.Trim(), match.Groups["number"].Value.Replace(" ", string.Empty));

		// Without a recognizable number, the whole normalized line is the street and the house
		// number is null.
		return (line, null);
	}

	#endregion

	#region Tax and currency decisions

	/// <summary>
	/// The tax address decides where the supply is taxed; billing is the last fallback and the only address
	/// that is guaranteed to exist.
	/// </summary>
	protected virtual async Task<Address> GetTaxAddressAsync(Order order)
	{
		// Tax settings are loaded for the order's store, so each store applies its own tax basis.
		var taxSettings = await settingService.LoadSettingAsync<TaxSettings>(order.StoreId);
		Address address = null;

		switch (taxSettings.TaxBasedOn)
		{
			case TaxBasedOn.ShippingAddress:
				// The pickup point is used only when the order is a pickup, has a pickup address
				// and the setting asks for it; otherwise the shipping address is used if one
				// exists.
				if (order.PickupInStore && order.PickupAddressId.HasValue && taxSettings.TaxBasedOnPickupPointAddress)
					address = await addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
				else if (order.ShippingAddressId.HasValue)
					address = await addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
				break;

			case TaxBasedOn.DefaultAddress:
				// A default tax address id that does not resolve gives null, and the billing
				// fallback below then applies.
				address = await addressService.GetAddressByIdAsync(taxSettings.DefaultTaxAddressId);
				break;
		}

		// Covers every other TaxBasedOn value and every lookup that returned null.
		return address ?? await addressService.GetAddressByIdAsync(order.BillingAddressId);
	}

	protected virtual async Task<string> GetCountryCodeAsync(Address address)
	{
		// A missing address or a country id of 0 returns null; DecideTaxAsync then falls back to
		// the company country and then to "CH".
		var countryId = address?.CountryId ?? 0;
		if (countryId == 0)
			return null;

		var country = await countryService.GetCountryByIdAsync(countryId);
		// Trimmed and upper-cased so it compares with the codes in the Bexio lists.
		return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
	}

	public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
	{
		// Returns an empty string, not null, so template replacement and line texts can use the
		// result directly.
		if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
			return string.Empty;
		try
		{
			// Any exception from loading the plugin, or a plugin without a descriptor, falls back
			// to the raw system name.
			var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
			return method?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
		}
		catch
		{
			return order.PaymentMethodSystemName;
		}
	}

	public virtual async Task<Currency> GetPrimaryCurrencyAsync()
	{
		// Order amounts are in this primary currency; BuildAsync multiplies them by
		// draft.CurrencyRate to reach the invoice currency.
		return await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
	}

	#endregion

	#region Article data

	public virtual async Task<string> GetArticleNumberAsync(BexioAccountingSettings settings, Product product, string attributesXml)
	{
		// Any key not listed falls back to the SKU. The attribute-aware formatters let a product
		// combination yield its own number.
		var value = settings.ProductKey switch
		{
			ProductKey.ManufacturerPartNumber => await productService.FormatMpnAsync(product, attributesXml),
			ProductKey.Id => product.Id.ToString(),
			ProductKey.Gtin => await productService.FormatGtinAsync(product, attributesXml),
			_ => await productService.FormatSkuAsync(product, attributesXml)
		};

		// An empty result makes BuildLinesAsync send the line without an article reference and add
		// a warning.
		return value?.Trim() ?? string.Empty;
	}

	/// <summary>
	/// Uses the configured document language or, when the setting asks for it, the normalized customer language.
	/// </summary>
	public virtual async Task<string> GetDocumentLanguageAsync(Order order, BexioAccountingSettings settings)
	{
		// German is both the default and the fallback when the customer's language cannot be
		// loaded; only the customer-language branch is normalized.
		return settings.DocumentLanguage switch
		{
			DocumentLanguage.French => "fr",
			DocumentLanguage.Italian => "it",
			DocumentLanguage.English => "en",
			DocumentLanguage.CustomerLanguage => BexioDocumentTexts.Normalize((await languageService.GetLanguageByIdAsync(order.CustomerLanguageId))?.LanguageCulture ?? "de-CH"),
			_ => "de-CH"
		};
	}

	/// <summary>
	/// The visible invoice date follows the configured source; Bexio still receives an explicit valid-from date.
	/// </summary>
	public virtual DateTime GetDocumentDate(Order order, BexioAccountingSettings settings)
	{
		// A paid-date source without a paid date falls back to the creation date; any other source
		// uses today's Swiss date.
		return settings.InvoiceDateSource switch
		{
			InvoiceDateSource.OrderCreated => BexioHttpClient.ToSwissDate(order.CreatedOnUtc),
			InvoiceDateSource.OrderPaid => BexioHttpClient.ToSwissDate(order.PaidDateUtc ?? order.CreatedOnUtc),
			_ => BexioHttpClient.GetSwissToday()
		};
	}

	protected virtual async Task<DateTime> GetShippingDateAsync(Order order, BexioAccountingSettings settings, DateTime documentDate)
	{
		// Takes the earliest shipment that has a shipped date; with none, the document date is
		// used, as it is for unknown sources.
		return settings.ShippingDateSource switch
		{
			ShippingDateSource.ShippedDate => (await shipmentService.GetShipmentsByOrderIdAsync(order.Id, true))
				.Where(shipment => shipment.ShippedDateUtc.HasValue)
				.OrderBy(shipment => shipment.ShippedDateUtc)
				.FirstOrDefault()?.ShippedDateUtc is { } shippedDate
					? BexioHttpClient.ToSwissDate(shippedDate)
					: documentDate,
			ShippingDateSource.OrderDate => BexioHttpClient.ToSwissDate(order.CreatedOnUtc),
			_ => documentDate
		};
	}

	/// <summary>
	/// Replaces the order placeholders in a configured text template.
	/// </summary>
	public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, string language, DateTime? deliveryDate, int days = 0, string currencyCode = BexioAccountingDefaults.DefaultCurrency)
	{
		// A blank template returns null, so BuildAsync can treat the text as absent.
		if (string.IsNullOrWhiteSpace(template))
			return null;

		var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
		// The paid date appears when a date is stored or the status counts as paid; a paid order
		// without a stored date shows the current Swiss date.
		var paidDate = order.PaidDateUtc is not null || IsPaid(order)
			? BexioDocumentTexts.FormatDate(language, BexioHttpClient.ToSwissDate(order.PaidDateUtc ?? DateTime.UtcNow))
			: string.Empty;

		// Every placeholder except {Currency} is matched without regard to case. Missing name
		// parts become empty strings and the joined name is trimmed.
		var result = template
			.Replace("{OrderNumber}", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
			.Replace("{OrderId}", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
			.Replace("{OrderDate}", BexioDocumentTexts.FormatDate(language, BexioHttpClient.ToSwissDate(order.CreatedOnUtc)), StringComparison.InvariantCultureIgnoreCase)
			.Replace("{PaidDate}", paidDate, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{DeliveryDate}", deliveryDate.HasValue ? BexioDocumentTexts.FormatDate(language, deliveryDate.Value) : string.Empty, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{StoreName}", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{ShippingMethod}", order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{CustomerEmail}", billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{CustomerName}", (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim(), StringComparison.InvariantCultureIgnoreCase)
			.Replace("{TransactionId}", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
			.Replace("{PaymentDays}", days.ToString(), StringComparison.InvariantCultureIgnoreCase)
			.Replace("{Currency}", currencyCode);

		// The payment plugin is loaded only when the template actually uses this placeholder.
		if (result.Contains("{PaymentMethod}", StringComparison.InvariantCultureIgnoreCase))
			result = result.Replace("{PaymentMethod}", await GetPaymentMethodNameAsync(order), StringComparison.InvariantCultureIgnoreCase);

		// A template that yields only whitespace after replacement becomes null.
		return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
	}

	/// <summary>
	/// Derives the rate from the amounts actually charged and snaps it to the nearest tax rate of the order.
	/// </summary>
	protected static decimal GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates, TaxDecision decision)
	{
		// Exempt lines carry rate 0 whatever the shop charged.
		if (decision.IsExempt)
			return 0M;

		// Example: excl 100.00 and incl 107.70 give tax 7.70 and a computed 7.7; with order rates
		// {0, 7.7, 2.5}, only the positive rates are candidates and 7.7 is nearest. This snapping
		// absorbs rounding noise such as a computed 7.692.
		var tax = amountInclTax - amountExclTax;
		// Tax below half a cent counts as none, and a zero net amount returns 0 instead of
		// dividing by zero.
		if (Round2(tax) == 0 || amountExclTax == 0M)
			return 0M;

		var computed = tax / amountExclTax * 100M;
		var rates = orderRates.Where(rate => rate > 0).ToList();
		// Ties keep the order of the parsed rates because OrderBy is stable. Without any positive
		// order rate, the computed rate is rounded to one decimal.
		var best = rates.Any() ? rates.OrderBy(candidate => Math.Abs(candidate - computed)).First() : Math.Round(computed, 1, MidpointRounding.AwayFromZero);
		return Math.Round(best, 2, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Maps a rate to a Bexio tax: the mapped tax first, then the configured taxes of the Swiss rates,
	/// then any matching sales tax.
	/// </summary>
	public static (int TaxId, string Error) ResolveTaxId(decimal rate, TaxDecision decision, BexioAccountingSettings settings, BexioCompanyLists lists)
	{
		// Rate 0 or an exempt decision uses the configured zero tax, else the zero tax found in
		// the Bexio lists; if neither exists the line cannot be posted.
		if (decision.IsExempt || rate == 0M)
		{
			var zeroTaxId = settings.ZeroTaxId > 0 ? settings.ZeroTaxId : lists.FindZeroTax()?.Id ?? 0;
			return zeroTaxId <= 0 ? (0, "Null-Steuersatz fehlt in bexio.") : (zeroTaxId, null);
		}

		// The mapped tax wins when the lists do not know it, when it has no value, or when its
		// value is within 0.005 of the line rate; otherwise the lookup continues, so a mapping for
		// one rate does not tag a line with another rate.
		if (decision.TaxId > 0)
		{
			var mapped = lists.Taxes?.FirstOrDefault(tax => tax.Id == decision.TaxId);
			if (mapped?.Value is not { } mappedRate || Math.Abs(mappedRate - rate) < 0.005M)
				return (decision.TaxId, null);
		}

		// The configured tax ids for the three Swiss rates are checked with the 0.05 tolerance; an
		// id of 0 means not configured.
		var taxId = IsSwissRate(rate, BexioAccountingDefaults.StandardRate) ? settings.StandardTaxId
			: IsSwissRate(rate, BexioAccountingDefaults.ReducedRate) ? settings.ReducedTaxId
			: IsSwissRate(rate, BexioAccountingDefaults.SpecialRate) ? settings.SpecialTaxId
			: 0;
		if (taxId > 0)
			return (taxId, null);

		// Next, any sales tax in the Bexio lists that matches the rate.
		var salesTax = lists.FindSalesTax(rate);
		if (salesTax is not null)
			return (salesTax.Id, null);

		// The two error texts separate a Swiss rate that has no tax in the Bexio profile from a
		// rate that matches no known Swiss rate at all.
		return BexioAccountingDefaults.SwissRates.Any(swissRate => IsSwissRate(rate, swissRate))
			? (0, $"In bexio fehlt der Steuersatz {BexioDocumentTexts.FormatRate(rate)} % im Mandantenprofil - Konfiguration prüfen.")
			: (0, $"Steuersatz {BexioDocumentTexts.FormatRate(rate)} % ist in der Konfiguration nicht eindeutig zu einem bexio-Steuersatz zugeordnet.");
	}

	public virtual async Task<TaxDecision> DecideTaxAsync(Order order, BexioAccountingSettings settings, BexioCompanyLists lists)
	{
		// Tax country comes from the tax address, else the company country, else "CH".
		var taxAddress = await GetTaxAddressAsync(order);
		var countryCode = await GetCountryCodeAsync(taxAddress) ?? lists.CompanyCountryCode ?? "CH";
		var isDomestic = lists.IsDomestic(countryCode);
		// hasCharge tells whether the shop actually charged tax, rounded to cents; a VAT number
		// alone marks the customer as a business.
		var hasCharge = Round2(order.OrderTax) != 0M;
		var isBusiness = !string.IsNullOrWhiteSpace(order.VatNumber);

		var decision = new TaxDecision
		{
			CountryCode = countryCode,
			IsDomestic = isDomestic,
			IsBusiness = isBusiness
		};

		// The mapping lookup uses store, tax country id (0 when unknown) and the business flag.
		var mapping = await taxMappingService.ResolveAsync(order.StoreId, taxAddress?.CountryId ?? 0, isBusiness);
		decision.TaxId = mapping?.TaxId ?? 0;
		decision.AccountId = mapping?.AccountId ?? 0;
		decision.TaxNote = string.IsNullOrWhiteSpace(mapping?.TaxNote) ? null : mapping.TaxNote.Trim();

		// Precedence: a mapping type inside the Including to Exempt range, then exempt for a
		// foreign order with no tax charged, then the configured tax mode. In Auto mode the
		// customer's tax display type decides.
		if (mapping is not null && mapping.MwstTypeId is >= BexioAccountingDefaults.MwstTypeIncluding and <= BexioAccountingDefaults.MwstTypeExempt)
			decision.MwstType = mapping.MwstTypeId;
		else if (!hasCharge && !isDomestic)
			decision.MwstType = BexioAccountingDefaults.MwstTypeExempt;
		else
			decision.MwstType = settings.TaxMode switch
			{
				TaxMode.Net => BexioAccountingDefaults.MwstTypeExcluding,
				TaxMode.Gross => BexioAccountingDefaults.MwstTypeIncluding,
				_ => order.CustomerTaxDisplayType == TaxDisplayType.IncludingTax ? BexioAccountingDefaults.MwstTypeIncluding : BexioAccountingDefaults.MwstTypeExcluding
			};

		// Only the including type is gross; excluding and exempt both post net amounts.
		decision.IsNet = decision.MwstType != BexioAccountingDefaults.MwstTypeIncluding;

		return decision;
	}

	#endregion

	#region Draft building

	/// <summary>
	/// One invoice line before conversion. Amounts are line totals in the primary currency, and
	/// ToPosition divides them by Quantity. IsGoods marks the lines that serve as the base for
	/// discount splits, and Candidate is set only for product lines that have an article number.
	/// </summary>
	protected class LineDraft
	{
		public string Text { get; set; }
		public decimal AmountExclTax { get; set; }
		public decimal AmountInclTax { get; set; }
		public decimal Rate { get; set; }
		public int AccountId { get; set; }
		public decimal Quantity { get; set; } = 1;
		public BexioArticleCandidate Candidate { get; set; }
		public bool IsGoods { get; set; }
	}

	/// <summary>
	/// Splits a discount over the tax rates of the goods lines by their gross share, one negative line per rate.
	/// </summary>
	protected static void AddSplitDiscount(List<LineDraft> lines, string text, decimal discountExclTax, decimal discountInclTax, int accountId)
	{
		// Goods lines grouped by rate, weighted by gross total; groups without a positive base are
		// dropped and the largest group comes first.
		var groups = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).Select(group => (Rate: group.Key, Base: group.Sum(line => line.AmountInclTax)))
			.Where(group => group.Base > 0).OrderByDescending(group => group.Base).ToList();
		var totalBase = groups.Sum(group => group.Base);
		// With no goods, or with a single rate group, one line is added. For an empty list
		// FirstOrDefault yields the default tuple, so the rate is 0.
		if (!groups.Any() || totalBase <= 0M || groups.Count == 1)
		{
			lines.Add(new LineDraft { Text = text, AmountExclTax = -discountExclTax, AmountInclTax = -discountInclTax, Rate = groups.FirstOrDefault().Rate, AccountId = accountId });
			return;
		}

		var remainingInclTax = discountInclTax;
		for (var index = 0; index < groups.Count; index++)
		{
			var isLast = index == groups.Count - 1;
			var share = groups[index].Base / totalBase;
			// Every group except the last takes a rounded share, and the last takes the remainder,
			// so the gross parts add up exactly. Example: 10.00 gross over bases 70 and 30 at
			// rates 8.1 and 2.6 gives 7.00 -> net 7.00*100/108.1 = 6.48, and the remaining 3.00 ->
			// net 2.92.
			var inclTax = isLast ? remainingInclTax : Round2(discountInclTax * share);
			var exclTax = Round2(inclTax * 100M / (100M + groups[index].Rate));
			remainingInclTax -= inclTax;
			lines.Add(new LineDraft { Text = text + " (" + BexioDocumentTexts.FormatRate(groups[index].Rate) + ")", AmountExclTax = -exclTax, AmountInclTax = -inclTax, Rate = groups[index].Rate, AccountId = accountId });
		}
	}

	/// <summary>
	/// Collects the invoice lines of the order; in document discount mode the discounts are returned
	/// separately instead of as lines.
	/// </summary>
	protected virtual async Task<(List<LineDraft> Lines, decimal DocumentDiscountExclTax, decimal DocumentDiscountInclTax)> BuildLinesAsync(
		Order order, BexioAccountingSettings settings, TaxDecision decision, BexioInvoiceDraft draft)
	{
		// The two document discount sums stay 0 unless DiscountMode is DocumentDiscount; in the
		// other mode discounts become negative lines instead.
		var lines = new List<LineDraft>();
		var documentDiscountExclTax = 0M;
		var documentDiscountInclTax = 0M;
		var isDocumentMode = settings.DiscountMode == DiscountMode.DocumentDiscount;
		// The order's own tax rates are the snapping targets for GetLineRate; a null parse gives
		// an empty list.
		var orderRates = orderService.ParseTaxRates(order, order.TaxRates)?.Keys.ToList() ?? new List<decimal>();

		// Account for the order-level lines that have no dedicated account setting: the mapping's
		// account, else the sales account.
		var accountId = decision.AccountId > 0 ? decision.AccountId : settings.SalesAccountId;

		// An exempt decision on an order where the shop charged tax is contradictory, so the build
		// stops with no lines and the error is marked not retryable.
		if (decision.IsExempt && Round2(order.OrderTax) != 0M)
		{
			draft.Error = $"Der Shop hat {order.OrderTax:0.00} Steuern berechnet, für das Steuerland {decision.CountryCode} ist jedoch eine steuerfreie Lieferung hinterlegt." + " Bitte den Tax-Mapping-Eintrag prüfen.";
			draft.FailedStep = BexioLogType.Tax;
			draft.Retryable = false;
			return (lines, 0, 0);
		}

		var itemsSubtotalExclTax = 0M;
		var itemsSubtotalInclTax = 0M;

		// One line per order item; a single deleted product stops the whole build, because the
		// lines could no longer add up to the order.
		var items = await orderService.GetOrderItemsAsync(order.Id);
		foreach (var item in items)
		{
			var product = await productService.GetProductByIdAsync(item.ProductId);
			if (product is null)
			{
				draft.Error = $"Der enthaltene Artikel #{item.Id} verweist auf ein gelöschtes Produkt (#{item.ProductId}). Der Beleg kann nicht ohne ihn korrekt erstellt werden.";
				draft.FailedStep = BexioLogType.Item;
				draft.Retryable = false;
				return (lines, 0, 0);
			}

			// Item totals are summed so that the checkout attribute remainder can be derived after
			// the loop.
			itemsSubtotalExclTax += item.PriceExclTax;
			itemsSubtotalInclTax += item.PriceInclTax;

			var localizedName = await localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId);
			var sku = await productService.FormatSkuAsync(product, item.AttributesXml);
			var attributeDescription = ToPlainText(item.AttributeDescription);
			// Line text is the localized name, the plain-text attributes and a labelled SKU, one
			// per line, with blank parts left out.
			var text = string.Join("\n", new[]
			{
				string.IsNullOrWhiteSpace(localizedName) ? product.Name : localizedName,
				attributeDescription,
				string.IsNullOrWhiteSpace(sku) ? null : BexioDocumentTexts.Get(draft.Language, "SKU") + " " + sku.Trim()
			}.Where(part => !string.IsNullOrWhiteSpace(part)));

			// Item prices are totals for the whole quantity. The account is the mapping's account,
			// else the service account for products that are not shipped, else the sales account.
			var line = new LineDraft
			{
				Text = text,
				Quantity = item.Quantity > 0 ? item.Quantity : 1,
				AmountExclTax = item.PriceExclTax,
				AmountInclTax = item.PriceInclTax,
				Rate = GetLineRate(item.PriceExclTax, item.PriceInclTax, orderRates, decision),
				AccountId = decision.AccountId > 0
					? decision.AccountId
					: !product.IsShipEnabled && settings.ServiceAccountId > 0
						? settings.ServiceAccountId
						: settings.SalesAccountId,
				IsGoods = true
			};
			lines.Add(line);

			// With item sync off, no article candidates are built and lines are posted without
			// article references.
			if (settings.ItemSyncMode == ItemSyncMode.None)
				continue;

			// The candidate's net price is the unit price excluding tax, converted to the invoice
			// currency and kept to six decimals.
			var articleNumberValue = await GetArticleNumberAsync(settings, product, item.AttributesXml);
			if (string.IsNullOrWhiteSpace(articleNumberValue))
				draft.Warnings.Add($"Artikel »{product.Name}« ohne bestimmten Schlüssel {settings.ProductKey} wird ohne Artikelbezug an Bexio gesendet.");
			else
				line.Candidate = new BexioArticleCandidate
				{
					ArticleNumber = articleNumberValue,
					Name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(localizedName) ? product.Name : localizedName, 255),
					Description = Cut(ToPlainText(product.ShortDescription), BexioAccountingDefaults.MaxTextLength),
					ArticleTypeId = product.IsShipEnabled ? BexioAccountingDefaults.ArticleTypeGoods : BexioAccountingDefaults.ArticleTypeService,
					NetPrice = Round6(item.UnitPriceExclTax * draft.CurrencyRate)
				};
		}

		// Checkout attributes, gift wrapping and similar items are not product lines in Bexio's words
		var attributesExclTax = order.OrderSubtotalExclTax - itemsSubtotalExclTax;
		// Example: subtotal excl 55.00 with items summing to 50.00 leaves a 5.00 line. The line is
		// marked as goods, so discounts are spread over it as well.
		var attributesInclTax = order.OrderSubtotalInclTax - itemsSubtotalInclTax;
		if (Round2(attributesExclTax) != 0M || Round2(attributesInclTax) != 0M)
		{
			var checkoutAttributes = ToPlainText(order.CheckoutAttributeDescription);
			lines.Add(new LineDraft
			{
				Text = string.IsNullOrWhiteSpace(checkoutAttributes) ? BexioDocumentTexts.Get(draft.Language, "CheckoutAttributes") : BexioDocumentTexts.Get(draft.Language, "CheckoutAttributes") + "\n" + checkoutAttributes,
				AmountExclTax = attributesExclTax,
				AmountInclTax = attributesInclTax,
				Rate = GetLineRate(attributesExclTax, attributesInclTax, orderRates, decision),
				AccountId = accountId,
				IsGoods = true
			});
		}

		// Order-level lines carry no article reference; shipping, fees and discounts go to their own accounts
		if (Round2(order.OrderSubTotalDiscountExclTax) != 0M || Round2(order.OrderSubTotalDiscountInclTax) != 0M)
		{
			// Document mode only accumulates the subtotal discount; otherwise it is split into
			// negative lines per rate on the discount account, or the sales account.
			if (isDocumentMode)
			{
				documentDiscountExclTax += order.OrderSubTotalDiscountExclTax;
				documentDiscountInclTax += order.OrderSubTotalDiscountInclTax;
			}
			else
				AddSplitDiscount(lines, BexioDocumentTexts.Get(draft.Language, "SubtotalDiscount"), order.OrderSubTotalDiscountExclTax, order.OrderSubTotalDiscountInclTax, settings.DiscountAccountId > 0 ? settings.DiscountAccountId : settings.SalesAccountId);
		}

		// Shipping gets its own line and account but is not marked as goods, so no discount is
		// spread over it.
		if (order.OrderShippingExclTax != 0M || order.OrderShippingInclTax != 0M)
			lines.Add(new LineDraft
			{
				Text = string.IsNullOrWhiteSpace(order.ShippingMethod) ? BexioDocumentTexts.Get(draft.Language, "Shipping") : BexioDocumentTexts.Get(draft.Language, "Shipping") + " " + order.ShippingMethod,
				AmountExclTax = order.OrderShippingExclTax,
				AmountInclTax = order.OrderShippingInclTax,
				Rate = GetLineRate(order.OrderShippingExclTax, order.OrderShippingInclTax, orderRates, decision),
				AccountId = settings.ShippingAccountId > 0 ? settings.ShippingAccountId : settings.SalesAccountId
			});

		// The payment fee is handled like shipping, with the payment method's name appended to the
		// text.
		if (order.PaymentMethodAdditionalFeeExclTax != 0M || order.PaymentMethodAdditionalFeeInclTax != 0M)
		{
			var paymentName = await GetPaymentMethodNameAsync(order);
			lines.Add(new LineDraft
			{
				Text = string.IsNullOrWhiteSpace(paymentName) ? BexioDocumentTexts.Get(draft.Language, "PaymentFee") : BexioDocumentTexts.Get(draft.Language, "PaymentFee") + " " + paymentName,
				AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
				AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
				Rate = GetLineRate(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax, orderRates, decision),
				AccountId = settings.PaymentFeeAccountId > 0 ? settings.PaymentFeeAccountId : settings.SalesAccountId
			});
		}

		// The order discount is treated as gross and its net part is derived. Example: one goods
		// group at 8.1 and 10.81 gross give 10.81*100/108.1 = 10.00 net. With several groups, each
		// group's gross share is reduced by its own rate; without goods the gross value is kept.
		if (Round2(order.OrderDiscount) != 0M)
		{
			// Split over the product groups by gross-value share so each line produces the right amount of tax
			var productGroups = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
			var documentDiscount = order.OrderDiscount;
			if (productGroups.Count == 1)
				documentDiscount = Round2(order.OrderDiscount * 100M / (100M + productGroups[0].Key));
			else if (productGroups.Count > 1)
			{
				var totalBase = productGroups.Sum(group => group.Sum(line => line.AmountInclTax));
				documentDiscount = totalBase > 0M ? Round2(productGroups.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase * 100M / (100M + group.Key))) : order.OrderDiscount;
			}

			// When exempt, no tax is included, so net equals gross.
			if (decision.IsExempt)
				documentDiscount = order.OrderDiscount;

			if (isDocumentMode)
			{
				documentDiscountExclTax += documentDiscount;
				documentDiscountInclTax += order.OrderDiscount;
			}
			else
				AddSplitDiscount(lines, BexioDocumentTexts.Get(draft.Language, "OrderDiscount"), documentDiscount, order.OrderDiscount, settings.DiscountAccountId > 0 ? settings.DiscountAccountId : settings.SalesAccountId);
		}

		// Gift cards lower the total as negative lines at rate 0, so they do not change any tax
		// amount; usages with no value are skipped.
		var giftCardUsage = await giftCardService.GetGiftCardUsageHistoryAsync(order);
		foreach (var usage in giftCardUsage)
		{
			if (usage.UsedValue == 0M)
				continue;
			var giftCard = await giftCardService.GetGiftCardByIdAsync(usage.GiftCardId);
			var text = BexioDocumentTexts.Get(draft.Language, "GiftCard");
			lines.Add(new LineDraft
			{
				Text = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? text : text + ": " + giftCard.GiftCardCouponCode,
				AmountExclTax = -usage.UsedValue,
				AmountInclTax = -usage.UsedValue,
				Rate = 0M,
				AccountId = settings.GiftCardAccountId > 0 ? settings.GiftCardAccountId : settings.SalesAccountId
			});
		}

		// Redeemed reward points are posted the same way as gift cards; the text shows the point
		// count as a positive number.
		if (order.RedeemedRewardPointsEntryId is not null)
		{
			var rewardHistory = await rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
			if (rewardHistory is not null && rewardHistory.UsedAmount != 0M)
				lines.Add(new LineDraft
				{
					Text = $"{BexioDocumentTexts.Get(draft.Language, "RewardPoints")} ({Math.Abs(rewardHistory.Points)})",
					AmountExclTax = -rewardHistory.UsedAmount,
					AmountInclTax = -rewardHistory.UsedAmount,
					Rate = 0M,
					AccountId = settings.GiftCardAccountId > 0 ? settings.GiftCardAccountId : settings.SalesAccountId
				});
		}

		return (lines, documentDiscountExclTax, documentDiscountInclTax);
	}

	/// <summary>
	/// Message for a simulated Bexio total that differs from the shop total by more than the tolerance.
	/// </summary>
	public static string GetDifferenceError(decimal orderTotal, decimal difference, string currencyCode)
	{
		// The message asks for a manual check instead of a retry, because posting the same order
		// again would produce the same difference.
		return $"Die Bexio-Summe weicht von der Order-Summe {orderTotal:0.00} {currencyCode} um {difference:0.00} {currencyCode} ab, die Rundungstoleranz beträgt {BexioAccountingDefaults.MaxAdjustment:0.00} {currencyCode}." + " Nicht wiederholen, sondern den Auftrag manuell prüfen.";
	}

	/// <summary>
	/// Simulation of Bexio's own calculation: per tax rate the posted unit prices are summed, net mode then
	/// adds the tax of that group, the document discount is subtracted and the currency round factor is applied.
	/// </summary>
	protected static decimal SimulateInvoiceTotal(IList<(BexioPosition Position, decimal Rate)> positions, TaxDecision decision, decimal documentDiscount, decimal roundFactor)
	{
		var total = 0M;
		foreach (var group in positions.GroupBy(item => item.Rate))
		{
			// Each position's quantity times unit price is rounded on its own before summing. A
			// missing quantity counts as 1 and a missing price as 0.
			var net = group.Sum(item => Round2((item.Position.Amount ?? 1M) * (item.Position.UnitPrice ?? 0M)));
			// Tax is added once per rate group and rounded once in net mode; gross and exempt
			// drafts add nothing.
			total += !decision.IsNet || decision.IsExempt ? net : net + Round2(net * group.Key / 100M);
		}

		// The document discount is subtracted before the currency round factor is applied.
		return RoundToFactor(total - documentDiscount, roundFactor);
	}

	protected static BexioPosition ToPosition(LineDraft line, TaxDecision decision, decimal currencyRate, int? unitId, int taxId)
	{
		// A quantity of zero or below is posted as 1, so the division below cannot fail.
		var amount = line.Quantity > 0 ? line.Quantity : 1M;
		// Net drafts, exempt ones included, post excl-tax amounts; gross drafts post incl-tax
		// amounts.
		var unitAmount = decision.IsNet ? line.AmountExclTax : line.AmountInclTax;

		// The unit price is the line total per unit in the invoice currency. Example: 10.00 for 3
		// units gives 3.333333, which the simulation multiplies back to 9.999999 and rounds to
		// 10.00. An account id of 0 is sent as null.
		return new BexioPosition
		{
			Type = "KbPositionCustom",
			Amount = amount,
			UnitId = unitId,
			AccountId = line.AccountId > 0 ? line.AccountId : null,
			TaxId = taxId,
			Text = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(line.Text) ? "-" : line.Text.Trim(), BexioAccountingDefaults.MaxPositionTextLength),
			UnitPrice = Round6(unitAmount * currencyRate / amount),
			DiscountInPercent = 0M
		};
	}

	/// <summary>
	/// Builds the complete draft. A missing precondition or an unbridgeable difference is reported in
	/// <see cref="BexioInvoiceDraft.Error"/> and never posted as a partial invoice.
	/// </summary>
	public virtual async Task<BexioInvoiceDraft> BuildAsync(Order order, BexioAccountingSettings settings, Store store, BexioCompanyLists lists)
	{
		// The draft collects the result, warnings and any error; the language is set first because
		// BuildLinesAsync uses draft.Language for its texts.
		var draft = new BexioInvoiceDraft();

		draft.Language = await GetDocumentLanguageAsync(order, settings);

		var currency = await GetPrimaryCurrencyAsync();
		var currencyCode = currency?.CurrencyCode?.Trim().ToUpperInvariant() ?? BexioAccountingDefaults.DefaultCurrency;
		// The order currency is used only when the setting allows it, a code and a positive rate
		// exist, and the code differs from the primary currency.
		if (settings.UseOrderCurrency && !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) && order.CurrencyRate > 0M
			&& !string.Equals(order.CustomerCurrencyCode.Trim(), currencyCode, StringComparison.InvariantCultureIgnoreCase))
		{
			// Bexio works in a single currency per invoice: a rate derived from Order.CurrencyRate goes with its currency
			if (lists.FindCurrency(order.CustomerCurrencyCode) is not null)
			{
				currencyCode = order.CustomerCurrencyCode.Trim().ToUpperInvariant();
				draft.CurrencyRate = Math.Round(order.CurrencyRate, 6, MidpointRounding.AwayFromZero);
			}
			else
				draft.Warnings.Add($"Die Währung der Bestellung ({order.CustomerCurrencyCode}) ist in bexio nicht vorhanden - die Hauptwährung {currencyCode} wird verwendet.");
		}

		// An unknown currency is fatal only when the Bexio currency list is filled; with an empty
		// list, building continues with no currency id.
		var bexioCurrency = lists.FindCurrency(currencyCode);
		if (bexioCurrency is null && lists.Currencies.Any())
		{
			draft.Error = $"Die Währung {currencyCode} ist im bexio-Mandantenprofil nicht freigegeben. Bitte in bexio prüfen oder »{nameof(BexioAccountingSettings.UseOrderCurrency)}« korrekt setzen.";
			draft.Retryable = false;
			return draft;
		}

		draft.CurrencyCode = currencyCode;
		// Uses Bexio's round factor if it is positive, else the default factor for the default
		// currency, else plain cents.
		draft.RoundFactor = bexioCurrency?.RoundFactor > 0 ? bexioCurrency.RoundFactor.Value : currencyCode == BexioAccountingDefaults.DefaultCurrency ? BexioAccountingDefaults.DefaultRoundFactor : 0.01M;

		var decision = await DecideTaxAsync(order, settings, lists);
		draft.MwstType = decision.MwstType;

		// Stops if BuildLinesAsync wrote an error; the lines are incomplete in that case.
		var (lines, documentDiscountExclTax, documentDiscountInclTax) = await BuildLinesAsync(order, settings, decision, draft);
		if (!string.IsNullOrEmpty(draft.Error))
			return draft;

		// The billing address is required because the contact is built from it.
		var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
		if (billingAddress is null)
		{
			draft.Error = "Die Rechnungsadresse ist gelöscht - ohne Kunde kann der Beleg nicht erstellt werden.";
			draft.Retryable = false;
			return draft;
		}

		// The target is the shop's total converted to the invoice currency and rounded to cents.
		draft.ExpectedTotal = Round2(order.OrderTotal * draft.CurrencyRate);
		draft.UnitId = lists.ResolveUnitId(settings.UnitId);
		// The zero tax id and the rounding account are resolved here from settings and lists,
		// falling back to the lists' zero tax and to the sales account.
		draft.ZeroTaxId = settings.ZeroTaxId > 0 ? settings.ZeroTaxId : lists.FindZeroTax()?.Id ?? 0;
		draft.RoundingAccountId = settings.RoundingAccountId > 0 ? settings.RoundingAccountId : settings.SalesAccountId;

		var positions = new List<(BexioPosition Position, decimal Rate)>();
		foreach (var line in lines)
		{
			// The first line whose rate has no Bexio tax stops the build, and the error is
			// prefixed with the first line of that line's text.
			var (taxId, error) = ResolveTaxId(line.Rate, decision, settings, lists);
			if (!string.IsNullOrEmpty(error))
			{
				draft.Error = $"{line.Text?.Split('\n').FirstOrDefault()} - {error}";
				draft.FailedStep = BexioLogType.Tax;
				draft.Retryable = false;
				return draft;
			}

			var position = ToPosition(line, decision, draft.CurrencyRate, draft.UnitId, taxId);
			// Exempt positions are grouped at rate 0 in the simulation, whatever rate the line
			// carried.
			positions.Add((position, decision.IsExempt ? 0M : line.Rate));
			if (line.Candidate is not null)
			{
				// The candidate receives the same position object and the tax id used for it.
				line.Candidate.Position = position;
				line.Candidate.TaxId = taxId;
				draft.ArticleCandidates.Add(line.Candidate);
			}
		}

		BexioPosition discountPosition = null;
		// The document discount is posted as a fixed value, net or gross to match the tax mode,
		// and converted to the invoice currency.
		var discountValue = Round6((decision.IsNet ? documentDiscountExclTax : documentDiscountInclTax) * draft.CurrencyRate);
		if (discountValue != 0M)
			discountPosition = new BexioPosition
			{
				Type = "KbPositionDiscount",
				Text = BexioDocumentTexts.Get(draft.Language, "Discount"),
				IsPercentual = false,
				Value = discountValue
			};

		// The limit counts amount positions only; the discount position is added later.
		if (positions.Count > BexioAccountingDefaults.MaxPositions)
		{
			draft.Error = $"Die Bestellung enthält {positions.Count} Positionen, die REST-API erlaubt höchstens {BexioAccountingDefaults.MaxPositions}.";
			draft.Retryable = false;
			return draft;
		}

		if (draft.ExpectedTotal < 0)
		{
			draft.Error = "Die Bestellsumme ist negativ; der Beleg wird deshalb nicht gebucht.";
			draft.Retryable = false;
			return draft;
		}

		// The gross discount is passed for both tax modes. Example: expected 100.00 and simulated
		// 99.98 give a difference of 0.02, which passes only if it is within MaxAdjustment.
		var simulatedDifference = draft.ExpectedTotal - SimulateInvoiceTotal(positions, decision, Round2(documentDiscountInclTax * draft.CurrencyRate), draft.RoundFactor);
		if (Math.Abs(simulatedDifference) > BexioAccountingDefaults.MaxAdjustment)
		{
			draft.Error = GetDifferenceError(draft.ExpectedTotal, simulatedDifference, currencyCode);
			draft.FailedStep = BexioLogType.Tax;
			draft.Retryable = false;
			return draft;
		}

		var language = draft.Language;
		var documentDate = GetDocumentDate(order, settings);
		var deliveryDate = await GetShippingDateAsync(order, settings, documentDate);
		// Paid orders get 0 payment days; the value also fills the {PaymentDays} placeholder.
		var daysValid = IsPaid(order) ? 0 : Math.Max(0, settings.PaymentTermDays);
		var documentTitle = await FormatTemplateAsync(settings.InvoiceTitle, order, store, language, deliveryDate, daysValid, draft.CurrencyCode);
		var header = await FormatTemplateAsync(settings.InvoiceHeader, order, store, language, deliveryDate, daysValid, draft.CurrencyCode);
		var footer = await FormatTemplateAsync(settings.InvoiceFooter, order, store, language, deliveryDate, daysValid, draft.CurrencyCode);

		// The order number must be reachable from the document - by text or by the Bexio reference field
		var orderNumber = order.CustomOrderNumber ?? order.Id.ToString();
		// If neither title, header nor footer contains the order number, a localized order
		// reference with the order date is put at the top of the header.
		if (!new[] { documentTitle, header, footer }.Any(text => text?.Contains(orderNumber, StringComparison.InvariantCultureIgnoreCase) ?? false))
		{
			var orderReference = BexioDocumentTexts.Format(language, "OrderReference", orderNumber, BexioDocumentTexts.FormatDate(language, BexioHttpClient.ToSwissDate(order.CreatedOnUtc)));
			header = string.IsNullOrWhiteSpace(header) ? orderReference : orderReference + "\n" + header;
		}

		// Taxes of exempt deliveries carry the exempt note; Bexio does not invent one
		var taxNote = decision.IsExempt
			? decision.TaxNote ?? (string.IsNullOrWhiteSpace(settings.ExportTaxNote) ? BexioDocumentTexts.Get(language, "ExportTaxNote") : settings.ExportTaxNote.Trim())
			: decision.TaxNote;
		// The note is appended to the footer, or becomes the footer when none is set.
		if (!string.IsNullOrWhiteSpace(taxNote))
			footer = string.IsNullOrWhiteSpace(footer) ? taxNote : footer + "\n" + taxNote;

		// Unpaid invoices fall due after the payment term; a negative term counts as 0.
		var validTo = IsPaid(order) ? documentDate : documentDate.AddDays(Math.Max(0, settings.PaymentTermDays));
		var invoicePositions = positions.Select(item => item.Position).ToList();
		if (discountPosition is not null)
			invoicePositions.Add(discountPosition);

		// Settings ids of 0 are sent as null. Per-position taxes are shown only when more than one
		// distinct tax id is in use. Text fields are cut to Bexio's lengths.
		draft.Invoice = new BexioInvoice
		{
			Title = Cut(documentTitle, BexioAccountingDefaults.MaxTitleLength),
			UserId = settings.UserId > 0 ? settings.UserId : null,
			LanguageId = lists.FindLanguageId(language),
			BankAccountId = settings.InvoiceBankAccountId > 0 ? settings.InvoiceBankAccountId : null,
			CurrencyId = bexioCurrency?.Id,
			PaymentTypeId = settings.PaymentTypeId > 0 ? settings.PaymentTypeId : null,
			Header = Cut(header, BexioAccountingDefaults.MaxTextLength),
			Footer = Cut(footer, BexioAccountingDefaults.MaxTextLength),
			MwstType = BexioAccountingDefaults.ToBexioMwstType(decision.MwstType).MwstType,
			MwstIsNet = decision.IsNet,
			ShowPositionTaxes = positions.Select(item => item.Position.TaxId).Distinct().Count() > 1,
			IsValidFrom = BexioHttpClient.FormatDate(documentDate),
			IsValidTo = BexioHttpClient.FormatDate(validTo),
			Reference = Cut(orderNumber, BexioAccountingDefaults.MaxReferenceLength),
			Positions = invoicePositions
		};

		return draft;
	}

	#endregion

	#region Contact

	/// <summary>
	/// Builds the Bexio contact from the billing address; the company becomes the contact when configured.
	/// </summary>
	public virtual async Task<(BexioContact Contact, string Email)> PrepareContactAsync(Order order, BexioAccountingSettings settings, BexioCompanyLists lists, string language)
	{
		// The email comes from the billing address and falls back to the customer account.
		var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
		var email = billingAddress?.Email?.Trim();
		if (string.IsNullOrWhiteSpace(email))
		{
			var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);
			email = customer?.Email?.Trim();
		}

		var firstName = Cut(billingAddress?.FirstName, 255);
		var lastName = Cut(billingAddress?.LastName, 255);
		// Without a last name, the first name moves into the last name, else the email, else "-",
		// so a person's Name1 is never empty.
		if (string.IsNullOrWhiteSpace(lastName))
		{
			lastName = firstName ?? Cut(email, 255) ?? "-";
			firstName = null;
		}

		var company = !string.IsNullOrWhiteSpace(billingAddress?.Company) ? billingAddress.Company.Trim() : null;
		// A company becomes the contact only when the setting is on and the billing address has a
		// company.
		var useCompany = settings.UseCompanyAsContact && company is not null;
		// If Address1 gives no street, Address2 is split instead and is not repeated as the
		// address addition.
		var (street, houseNumber) = SplitStreet(billingAddress?.Address1);
		var addressAddition = billingAddress?.Address2;
		if (street is null)
		{
			(street, houseNumber) = SplitStreet(addressAddition);
			addressAddition = null;
		}

		// For a company contact the person's full name goes into Name2. The house number is
		// dropped when there is no street, and the remarks carry the shop customer id.
		var contact = new BexioContact
		{
			ContactTypeId = useCompany ? BexioAccountingDefaults.ContactTypeCompany : BexioAccountingDefaults.ContactTypePerson,
			Name1 = useCompany ? Cut(company, 255) : lastName,
			Name2 = useCompany ? Cut((firstName + " " + lastName).Trim(), 255) : firstName,
			StreetName = Cut(street, 255),
			HouseNumber = street is null ? null : Cut(houseNumber, 50),
			AddressAddition = Cut(addressAddition, 255),
			Postcode = Cut(billingAddress?.ZipPostalCode, 50),
			City = Cut(billingAddress?.City, 255),
			CountryId = lists.FindCountryId(await GetCountryCodeAsync(billingAddress)),
			Mail = Cut(email, 255),
			PhoneFixed = Cut(billingAddress?.PhoneNumber, 50),
			LanguageId = lists.FindLanguageId(language),
			Remarks = Cut($"NOP-Kunde #{order.CustomerId}", 1000),
			UserId = settings.UserId > 0 ? settings.UserId : null,
			OwnerId = settings.UserId > 0 ? settings.UserId : null
		};

		return (contact, email);
	}

	#endregion
}

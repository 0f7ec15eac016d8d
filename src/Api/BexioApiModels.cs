/*
 * Defines the JSON shapes exchanged with the Bexio API as Newtonsoft.Json models, plus a converter
 * that reads decimals leniently and writes them as invariant-culture strings. Each model maps
 * snake_case JSON names to properties through JsonProperty attributes. Properties marked
 * JsonIgnore are computed or carried locally and are never read from or written to JSON. Most ids
 * and amounts are nullable so absent fields stay null, while non-nullable ones such as the contact
 * and article type ids read as 0 when absent. The decimal converter acts only on decimal and
 * decimal? members, and only where a serializer has it among its converters.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.BexioAccounting.Api;

/// <summary>
/// Converts decimal and decimal? values. On read it accepts JSON numbers, numeric strings and null.
/// When no number can be obtained it falls back to null for decimal? targets and 0 for decimal
/// targets, so a blank or unparseable amount does not abort deserialization of the whole response.
/// </summary>
public class BexioDecimalConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        // Matching both forms lets ReadJson decide from objectType whether a missing number
        // becomes null or 0.
        return objectType == typeof(decimal) || objectType == typeof(decimal?);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // A JSON null gives null for a decimal? target and 0 for a plain decimal, e.g. "total":
        // null read into a decimal property yields 0.
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(decimal?) ? null : 0M;

        // Convert.ToDecimal with the invariant culture converts whichever boxed numeric type the
        // reader produced for the token.
        if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
            return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);

        if (reader.TokenType == JsonToken.String)
        {
            // A string token whose value is not a string falls back exactly like null.
            if (reader.Value is not string value)
                return objectType == typeof(decimal?) ? null : 0M;

            // Empty or whitespace-only strings, e.g. "" or "  ", count as no value rather than as
            // a parse failure.
            if (string.IsNullOrWhiteSpace(value))
                return objectType == typeof(decimal?) ? null : 0M;

            // NumberStyles.Number with the invariant culture makes "." the decimal point and "," a
            // group separator. For example, " 1,234.50 " trims and parses to 1234.50, "12,5"
            // parses to 125, and "abc" falls back to null or 0.
            return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                ? number
                : objectType == typeof(decimal?) ? null : 0M;
        }

        // Any other token, such as a boolean, object or array, is read through to its end so the
        // reader is left after the value. Returning without consuming it would leave the
        // serializer inside the unexpected token and make it misread the properties that follow.
        JToken.Load(reader);

        return objectType == typeof(decimal?) ? null : 0M;
    }

    /// <summary>
    /// Writes a decimal as a JSON string rather than a number, rounded to at most six decimals with
    /// midpoints away from zero and trailing zeros dropped. For example, 12.3456785 becomes
    /// "12.345679", 5.000 becomes "5" and 0.0000004 becomes "0". Anything that is not a decimal,
    /// including null, is written as JSON null.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is not decimal number)
        {
            writer.WriteNull();

            return;
        }

        writer.WriteValue(Math.Round(number, 6, MidpointRounding.AwayFromZero).ToString("0.######", CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Maps both the error_code, message and errors fields and the error and error_description pair, so
/// either form of error body deserializes into this one type. Errors stays a raw JToken so any JSON
/// shape in that field can be read.
/// </summary>
public class BexioApiError
{
    [JsonProperty("error_code")]
    public int? ErrorCode { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("errors")]
    public JToken? Errors { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("error_description")]
    public string? ErrorDescription { get; set; }
}

/// <summary>
/// Value is typed object so that a number or a string keeps its own JSON type when serialized.
/// </summary>
public class BexioSearchCriterion
{
    [JsonProperty("field")]
    public string? Field { get; set; }

    [JsonProperty("value")]
    public object? Value { get; set; }

    [JsonProperty("criteria")]
    public string? Criteria { get; set; }
}

/// <summary>
/// Nullable, so a response lacking the field can be told apart from an explicit false.
/// </summary>
public class BexioActionResult
{
    [JsonProperty("success")]
    public bool? Success { get; set; }
}

public class BexioIdName
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}

/// <summary>
/// Carries both the token fields and the OAuth 2.0 error and error_description fields, so a success
/// body and an error body deserialize into the same type.
/// </summary>
public class BexioTokenResponse
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    /// <summary>
    /// Non-nullable, so a body without expires_in, such as an error body, reads as 0.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonProperty("token_type")]
    public string? TokenType { get; set; }

    [JsonProperty("id_token")]
    public string? IdToken { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("session_state")]
    public string? SessionState { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("error_description")]
    public string? ErrorDescription { get; set; }
}

public class BexioUser
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("salutation_type")]
    public string? SalutationType { get; set; }

    [JsonProperty("firstname")]
    public string? FirstName { get; set; }

    [JsonProperty("lastname")]
    public string? LastName { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("is_superadmin")]
    public bool? IsSuperAdmin { get; set; }

    [JsonProperty("is_accountant")]
    public bool? IsAccountant { get; set; }

    /// <summary>
    /// Joins first and last name with a space, with null parts treated as empty, then trims.
    /// FirstName "Anna" with a null LastName gives "Anna"; when both are null the result is empty
    /// and Email is returned instead.
    /// </summary>
    [JsonIgnore]
    public string? DisplayName
    {
        get
        {
            var name = string.Join(" ", FirstName, LastName).Trim();

            return string.IsNullOrWhiteSpace(name) ? Email : name;
        }
    }
}

public class BexioCompanyProfile
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("address")]
    public string? Address { get; set; }

    [JsonProperty("address_nr")]
    public string? AddressNumber { get; set; }

    [JsonProperty("postcode")]
    public string? Postcode { get; set; }

    [JsonProperty("city")]
    public string? City { get; set; }

    [JsonProperty("country_id")]
    public int? CountryId { get; set; }

    [JsonProperty("legal_form")]
    public string? LegalForm { get; set; }

    [JsonProperty("mail")]
    public string? Mail { get; set; }

    [JsonProperty("phone_fixed")]
    public string? PhoneFixed { get; set; }

    [JsonProperty("url")]
    public string? Url { get; set; }

    [JsonProperty("ust_id_nr")]
    public string? UstIdNr { get; set; }

    [JsonProperty("mwst_nr")]
    public string? MwstNr { get; set; }
}

public class BexioLanguage
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("decimal_point")]
    public string? DecimalPoint { get; set; }

    [JsonProperty("thousands_separator")]
    public string? ThousandsSeparator { get; set; }

    [JsonProperty("date_format_id")]
    public int? DateFormatId { get; set; }

    [JsonProperty("date_format")]
    public string? DateFormat { get; set; }

    [JsonProperty("iso_639_1")]
    public string? Iso6391 { get; set; }
}

public class BexioCountry
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("name_short")]
    public string? NameShort { get; set; }

    [JsonProperty("iso_3166_alpha2")]
    public string? Iso2 { get; set; }
}

public class BexioAccount
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("account_no")]
    public string? AccountNo { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("fibu_account_group_id")]
    public int? AccountGroupId { get; set; }

    [JsonProperty("account_type")]
    public int? AccountType { get; set; }

    [JsonProperty("tax_id")]
    public int? TaxId { get; set; }

    [JsonProperty("is_active")]
    public bool? IsActive { get; set; }

    [JsonProperty("is_locked")]
    public bool? IsLocked { get; set; }

    /// <summary>
    /// Label for selection lists: AccountNo "1020" with Name "Bank" reads "1020 - Bank". With a
    /// blank AccountNo the label is the name alone, or the id as text when the name is null.
    /// </summary>
    [JsonIgnore]
    public string ListText => string.IsNullOrWhiteSpace(AccountNo) ? Name ?? Id.ToString() : $"{AccountNo} - {Name}";
}

public class BexioTax
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("code")]
    public string? Code { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("value")]
    public decimal? Value { get; set; }

    [JsonProperty("is_active")]
    public bool? IsActive { get; set; }

    [JsonProperty("default")]
    public bool? Default { get; set; }

    /// <summary>
    /// Shows the code and name, or the name or id when the code is blank, followed by the rate with
    /// at most two decimals in the invariant culture. For example, Code "V", Name "Standard" and
    /// Value 8.10 give "V - Standard (8.1 %)".
    /// </summary>
    [JsonIgnore]
    public string ListText => $"{(string.IsNullOrWhiteSpace(Code) ? Name ?? Id.ToString() : $"{Code} - {Name}")} ({Value?.ToString("0.##", CultureInfo.InvariantCulture)} %)";
}

public class BexioCurrency
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("round_factor")]
    public decimal? RoundFactor { get; set; }
}

public class BexioBankAccount
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Falls back to the id as text when the bank account has no name.
    /// </summary>
    [JsonIgnore]
    public string ListText => Name ?? Id.ToString();
}

public class BexioContact
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("nr")]
    public string? Nr { get; set; }

    /// <summary>
    /// Non-nullable, so an instance that never sets it carries 0.
    /// </summary>
    [JsonProperty("contact_type_id")]
    public int ContactTypeId { get; set; }

    [JsonProperty("name_1")]
    public string? Name1 { get; set; }

    [JsonProperty("name_2")]
    public string? Name2 { get; set; }

    [JsonProperty("street_name")]
    public string? StreetName { get; set; }

    [JsonProperty("house_number")]
    public string? HouseNumber { get; set; }

    [JsonProperty("address_addition")]
    public string? AddressAddition { get; set; }

    [JsonProperty("postcode")]
    public string? Postcode { get; set; }

    [JsonProperty("city")]
    public string? City { get; set; }

    [JsonProperty("country_id")]
    public int? CountryId { get; set; }

    [JsonProperty("mail")]
    public string? Mail { get; set; }

    [JsonProperty("phone_fixed")]
    public string? PhoneFixed { get; set; }

    [JsonProperty("language_id")]
    public int? LanguageId { get; set; }

    [JsonProperty("remarks")]
    public string? Remarks { get; set; }

    [JsonProperty("user_id")]
    public int? UserId { get; set; }

    [JsonProperty("owner_id")]
    public int? OwnerId { get; set; }
}

public class BexioArticle
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("user_id")]
    public int? UserId { get; set; }

    [JsonProperty("article_type_id")]
    public int ArticleTypeId { get; set; }

    [JsonProperty("intern_code")]
    public string? InternCode { get; set; }

    [JsonProperty("intern_name")]
    public string? InternName { get; set; }

    [JsonProperty("intern_description")]
    public string? InternDescription { get; set; }

    [JsonProperty("sale_price")]
    public decimal? SalePrice { get; set; }

    [JsonProperty("currency_id")]
    public int? CurrencyId { get; set; }

    [JsonProperty("tax_income_id")]
    public int? TaxIncomeId { get; set; }

    [JsonProperty("unit_id")]
    public int? UnitId { get; set; }

    [JsonProperty("is_stock")]
    public bool? IsStock { get; set; }
}

public class BexioPosition
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("unit_id")]
    public int? UnitId { get; set; }

    [JsonProperty("account_id")]
    public int? AccountId { get; set; }

    [JsonProperty("tax_id")]
    public int? TaxId { get; set; }

    [JsonProperty("text")]
    public string? Text { get; set; }

    [JsonProperty("unit_price")]
    public decimal? UnitPrice { get; set; }

    [JsonProperty("discount_in_percent")]
    public decimal? DiscountInPercent { get; set; }

    [JsonProperty("article_id")]
    public int? ArticleId { get; set; }

    [JsonProperty("is_percentual")]
    public bool? IsPercentual { get; set; }

    [JsonProperty("value")]
    public decimal? Value { get; set; }

    /// <summary>
    /// JsonIgnore keeps the SKU in memory only; it is never sent with the position and never filled
    /// from a response.
    /// </summary>
    [JsonIgnore]
    public string? SKU { get; set; }
}

/// <summary>
/// Validity and update dates stay strings, so deserialization does no date parsing or time zone
/// conversion. All totals are nullable decimals.
/// </summary>
public class BexioInvoice
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("document_nr")]
    public string? DocumentNr { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("contact_id")]
    public int? ContactId { get; set; }

    [JsonProperty("user_id")]
    public int? UserId { get; set; }

    [JsonProperty("language_id")]
    public int? LanguageId { get; set; }

    [JsonProperty("bank_account_id")]
    public int? BankAccountId { get; set; }

    [JsonProperty("currency_id")]
    public int? CurrencyId { get; set; }

    [JsonProperty("payment_type_id")]
    public int? PaymentTypeId { get; set; }

    [JsonProperty("header")]
    public string? Header { get; set; }

    [JsonProperty("footer")]
    public string? Footer { get; set; }

    [JsonProperty("mwst_type")]
    public int? MwstType { get; set; }

    [JsonProperty("mwst_is_net")]
    public bool? MwstIsNet { get; set; }

    [JsonProperty("show_position_taxes")]
    public bool? ShowPositionTaxes { get; set; }

    [JsonProperty("is_valid_from")]
    public string? IsValidFrom { get; set; }

    [JsonProperty("is_valid_to")]
    public string? IsValidTo { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("api_reference")]
    public string? ApiReference { get; set; }

    [JsonProperty("kb_item_status_id")]
    public int? StatusId { get; set; }

    [JsonProperty("total")]
    public decimal? Total { get; set; }

    [JsonProperty("total_taxes")]
    public decimal? TotalTaxes { get; set; }

    [JsonProperty("total_received_payments")]
    public decimal? TotalReceivedPayments { get; set; }

    [JsonProperty("total_remaining_payments")]
    public decimal? TotalRemainingPayments { get; set; }

    /// <summary>
    /// Bound to the JSON name total_rounding_difference even though the property is named
    /// differently.
    /// </summary>
    [JsonProperty("total_rounding_difference")]
    public decimal? TotalRoundingCorrection { get; set; }

    [JsonProperty("network_link")]
    public string? NetworkLink { get; set; }

    [JsonProperty("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Null when the body has no positions field or sends positions as null.
    /// </summary>
    [JsonProperty("positions")]
    public List<BexioPosition>? Positions { get; set; }
}

public class BexioPayment
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    [JsonProperty("value")]
    public decimal? Value { get; set; }

    [JsonProperty("bank_account_id")]
    public int? BankAccountId { get; set; }

    [JsonProperty("payment_service_id")]
    public int? PaymentServiceId { get; set; }

    [JsonProperty("is_client_account_redemption")]
    public bool? IsClientAccountRedemption { get; set; }

    [JsonProperty("kb_credit_voucher_id")]
    public int? CreditVoucherId { get; set; }
}

public class BexioPdf
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("mime")]
    public string? Mime { get; set; }

    [JsonProperty("content")]
    public string? Content { get; set; }
}

public class BexioSendRequest
{
    [JsonProperty("recipient_email")]
    public string? RecipientEmail { get; set; }

    [JsonProperty("subject")]
    public string? Subject { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Both flags are non-nullable bools, so they hold false when not set.
    /// </summary>
    [JsonProperty("mark_as_open")]
    public bool MarkAsOpen { get; set; }

    [JsonProperty("attach_pdf")]
    public bool AttachPdf { get; set; }
}

public class BexioInvoiceAnalysis
{
    /// <summary>
    /// Starts as an empty list, so a response without an items field yields an empty list instead
    /// of null.
    /// </summary>
    [JsonProperty("items")]
    public List<BexioInvoiceAnalysisItem> Items { get; set; } = new();

    [JsonProperty("total")]
    public decimal Total { get; set; }
}

/// <summary>
/// Nullable, so items without a tax object keep null here.
/// </summary>
public class BexioInvoiceAnalysisItem
{
    [JsonProperty("tax")]
    public BexioTax? Tax { get; set; }
}

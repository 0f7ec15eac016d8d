using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.BexioAccounting.Api;

public class BexioDecimalConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(decimal) || objectType == typeof(decimal?);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(decimal?) ? null : 0M;

        if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
            return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);

        if (reader.TokenType == JsonToken.String)
        {
            if (reader.Value is not string value)
                return objectType == typeof(decimal?) ? null : 0M;

            if (string.IsNullOrWhiteSpace(value))
                return objectType == typeof(decimal?) ? null : 0M;

            return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                ? number
                : objectType == typeof(decimal?) ? null : 0M;
        }

        JToken.Load(reader);

        return objectType == typeof(decimal?) ? null : 0M;
    }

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

public class BexioSearchCriterion
{
    [JsonProperty("field")]
    public string? Field { get; set; }

    [JsonProperty("value")]
    public object? Value { get; set; }

    [JsonProperty("criteria")]
    public string? Criteria { get; set; }
}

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

public class BexioTokenResponse
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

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

    [JsonIgnore]
    public string ListText => string.IsNullOrWhiteSpace(AccountNo) ? Name ?? Id.ToString() : $"{AccountNo} - {Name}";
}

// Stand-in for the Bexio API: the in-memory state (company data, contacts, articles, invoices, payments, tokens) and what it computes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BexioApi;

public class BexioStore
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] AmountTypes = { "KbPositionCustom", "KbPositionArticle" };
    readonly object _sync = new();
    readonly Dictionary<string, int> _ids = new();
    readonly Dictionary<string, (DateTime Start, int Count)> _calls = new();

    const int AccessTokenSeconds = 3600, RateLimit = 1000;
    /// <summary>
    /// In this stub, any request that carries this one fixed token is authorized and never expires,
    /// whereas the real Bexio API accepts only personal access tokens issued for an actual account.
    /// </summary>
    static readonly string[] PersonalTokens = { "test-pat" };

    public JsonObject Company { get; }
    public List<JsonObject> Contacts { get; } = new();
    public List<JsonObject> Articles { get; } = new();
    public List<JsonObject> Invoices { get; } = new();
    public List<JsonObject> Payments { get; } = new();
    public List<JsonObject> SentMails { get; } = new();
    public Dictionary<string, DateTime> AccessTokens { get; } = new();
    public Dictionary<string, (string ClientId, string Scope)> RefreshTokens { get; } = new();
    public Dictionary<string, (string ClientId, string RedirectUri, string Scope, DateTime Expires)> Codes { get; } = new();

    public BexioStore()
    {
        // Company settings, taxes, currencies and bank accounts come from a company.json file
        // beside the assembly, and all other data lives only in memory, unlike Bexio, which keeps
        // each account's data on its servers.
        var file = Path.Combine(Path.GetDirectoryName(typeof(BexioStore).Assembly.Location)!, "company.json");
        Company = JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
    }

    #region Helpers

    public static string? Str(JsonNode? n) => n is JsonValue v ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString() : null;
    public static decimal? Dec(JsonNode? n) => decimal.TryParse(Str(n), NumberStyles.Float, Inv, out var d) ? d : null;
    public static int? Int(JsonNode? n) => Dec(n) is decimal d && d == Math.Truncate(d) ? (int)d : null;
    public static bool? Bool(JsonNode? n) => Str(n) switch { "true" or "1" => true, "false" or "0" => false, _ => null };
    static string Money(decimal d) => d.ToString("0.00", Inv);
    static decimal R2(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);
    public static string Random(int bytes = 24) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static DateTime SwissNow()
    {
        try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Zurich"); }
        catch (TimeZoneNotFoundException) { return DateTime.UtcNow; }
    }

    static string Now() => SwissNow().ToString("yyyy-MM-dd HH:mm:ss", Inv);
    int Next(string kind) => _ids[kind] = _ids.GetValueOrDefault(kind) + 1;
    static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static IResult Json(JsonNode? node, int status = 200) => Results.Content(node?.ToJsonString(Output) ?? "null", "application/json", Encoding.UTF8, status);

    /// <summary>An error in Bexio's shape: {error_code, message, errors}.</summary>
    public static IResult Error(int status, string message, params string[] errors) =>
        Json(new JsonObject { ["error_code"] = status, ["message"] = message, ["errors"] = new JsonArray(errors.Select(e => (JsonNode?)e).ToArray()) }, status);

    static IResult NotFound() => Error(404, "The requested resource could not be found.");
    static IResult Invalid(params string[] errors) => Error(422, "Your request was understood, but it contains invalid data.", errors);
    static IResult Success() => Json(new JsonObject { ["success"] = true });

    static JsonArray Page(IEnumerable<JsonNode?> items, IQueryCollection query)
    {
        int Q(string name, int fallback) => int.TryParse(query[name].FirstOrDefault(), out var v) ? v : fallback;
        var size = Q("limit", Q("page_size", 2000)); // page: the page's number from 0
        return new JsonArray(items.Skip(Q("offset", Q("page", 0) * size)).Take(size).Select(item => item?.DeepClone()).ToArray());
    }

    JsonObject? Find(List<JsonObject> list, int id) => list.FirstOrDefault(item => Int(item["id"]) == id);
    JsonObject? Tax(JsonNode? id) => Company["taxes"]!.AsArray().OfType<JsonObject>().FirstOrDefault(tax => Int(tax["id"]) == Int(id) && Int(id) != null);

    #endregion

    #region Tokens and rate limit

    public bool IsAuthorized(string token)
    {
        lock (_sync)
            return PersonalTokens.Contains(token) || AccessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
    }

    /// <summary>Counts a call of a token in the current minute: limit, remaining, seconds to reset.</summary>
    public (int Limit, int Remaining, int Reset) Count(string token)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            (DateTime Start, int Count) window = _calls.TryGetValue(token, out var w) && now - w.Start < TimeSpan.FromMinutes(1) ? w : (now, 0);
            _calls[token] = window = (window.Start, window.Count + 1);
            return (RateLimit, RateLimit - window.Count, Math.Max(1, (int)Math.Ceiling((window.Start.AddMinutes(1) - now).TotalSeconds)));
        }
    }

    /// <summary>
    /// Tokens here are unsigned JWTs with alg "none" and an empty signature part, whereas Bexio's
    /// OAuth server issues signed tokens.
    /// </summary>
    public static string Jwt(object claims) =>
        Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonSerializer.Serialize(claims)) + ".";

    static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public string CreateCode(string clientId, string redirectUri, string scope)
    {
        lock (_sync)
        {
            var code = Random();
            Codes[code] = (clientId, redirectUri, scope, DateTime.UtcNow.AddMinutes(10));
            return code;
        }
    }

    /// <summary>The token endpoint: authorization_code and refresh_token grants, refresh tokens rotate.</summary>
    public IResult Token(IFormCollection form)
    {
        IResult OAuthError(int status, string error, string description) =>
            Json(new JsonObject { ["error"] = error, ["error_description"] = description }, status);

        string clientId = form["client_id"].ToString(), scope;
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(form["client_secret"]))
            return OAuthError(401, "invalid_client", "Invalid client or Invalid client credentials");

        lock (_sync)
        {
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!Codes.Remove(form["code"].ToString(), out var code) || code.Expires < DateTime.UtcNow)
                        return OAuthError(400, "invalid_grant", "Code not valid");
                    if (code.ClientId != clientId)
                        return OAuthError(400, "unauthorized_client", "Client does not match the code");
                    if (code.RedirectUri != form["redirect_uri"].ToString())
                        return OAuthError(400, "invalid_grant", "Incorrect redirect_uri");
                    scope = code.Scope;
                    break;
                case "refresh_token":
                    var refresh = form["refresh_token"].ToString();
                    if (!RefreshTokens.TryGetValue(refresh, out var known))
                        return OAuthError(400, "invalid_grant", "Token is not active");
                    if (known.ClientId != clientId)
                        return OAuthError(400, "unauthorized_client", "Token client and authorized client don't match");
                    RefreshTokens.Remove(refresh);
                    scope = known.Scope;
                    break;
                default:
                    return OAuthError(400, "unsupported_grant_type", "Unsupported grant_type");
            }

            var now = DateTimeOffset.UtcNow;
            var claims = new { exp = now.AddSeconds(AccessTokenSeconds).ToUnixTimeSeconds(), iat = now.ToUnixTimeSeconds(), jti = Random(9), azp = clientId, sub = Str(Company["user"]!["id"]), company_id = Str(Company["company_profile"]![0]!["id"]), scope };
            var accessToken = Jwt(claims);
            var refreshToken = Random(32);
            AccessTokens[accessToken] = now.AddSeconds(AccessTokenSeconds).UtcDateTime;
            RefreshTokens[refreshToken] = (clientId, scope);

            return Json(new JsonObject
            {
                ["access_token"] = accessToken, ["expires_in"] = AccessTokenSeconds, ["refresh_expires_in"] = 0, ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer", ["id_token"] = Jwt(new { claims.exp, claims.iat, claims.sub, aud = clientId, email = Str(Company["user"]!["email"]) }),
                ["not-before-policy"] = 0, ["session_state"] = Random(12), ["scope"] = scope
            });
        }
    }

    /// <summary>The revoke endpoint forgets one refresh token of the client.</summary>
    public IResult Revoke(IFormCollection form)
    {
        var token = form["refresh_token"].ToString();
        lock (_sync)
        {
            if (RefreshTokens.TryGetValue(token, out var known) && known.ClientId != form["client_id"].ToString())
                return Json(new JsonObject { ["error"] = "unauthorized_client", ["error_description"] = "Unmatching clients" }, 400);
            RefreshTokens.Remove(token);
            return Results.Ok();
        }
    }

    #endregion

    #region Company lists

    public IResult List(string key, IQueryCollection query)
    {
        var items = Company[key] is JsonArray array ? array.AsEnumerable() : new[] { Company[key] };
        // taxes: valid in the year of validity_date
        if (key == "taxes" && DateTime.TryParse(query["validity_date"], Inv, DateTimeStyles.None, out var date))
            items = items.Where(tax => (Int(tax!["start_year"]) ?? 0) <= date.Year && date.Year <= (Int(tax["end_year"]) ?? 9999));
        lock (_sync)
            return Json(Company[key] is JsonArray ? Page(items, query) : Company[key]!.DeepClone());
    }

    #endregion

    #region Contacts, articles, search

    public IResult Get(List<JsonObject> list, int id)
    {
        lock (_sync)
            return Find(list, id) is { } item ? Json(item) : NotFound();
    }

    public IResult CreateContact(JsonNode? body)
    {
        if (body is not JsonObject contact)
            return Error(400, "The request body is not valid JSON.");
        if (Int(contact["contact_type_id"]) is not (1 or 2) || string.IsNullOrWhiteSpace(Str(contact["name_1"])))
            return Invalid("contact_type_id: must be 1 or 2", "name_1: must not be empty");
        lock (_sync)
        {
            var id = Next("contact");
            contact["id"] = id;
            contact["nr"] = id.ToString(Inv);
            contact["user_id"] ??= Int(Company["user"]!["id"]);
            contact["owner_id"] ??= Int(Company["user"]!["id"]);
            contact["updated_at"] = Now();
            Contacts.Add(contact);
            return Json(contact, 201);
        }
    }

    public IResult CreateArticle(JsonNode? body)
    {
        if (body is not JsonObject article)
            return Error(400, "The request body is not valid JSON.");
        if (string.IsNullOrWhiteSpace(Str(article["intern_name"])))
            return Invalid("intern_name: must not be empty");
        lock (_sync)
        {
            if (Str(article["intern_code"]) is { } code && Articles.Any(a => string.Equals(Str(a["intern_code"]), code, StringComparison.OrdinalIgnoreCase)))
                return Invalid("intern_code: this value is already used");
            article["id"] = Next("article");
            article["article_type_id"] ??= 1;
            article["user_id"] ??= Int(Company["user"]!["id"]);
            Articles.Add(article);
            return Json(article, 201);
        }
    }

    /// <summary>POST .../search with [{field, value, criteria}] and limit/offset.</summary>
    public IResult Search(List<JsonObject> list, JsonNode? body, IQueryCollection query)
    {
        if (body is not JsonArray criteria || criteria.Any(c => string.IsNullOrEmpty(Str(c?["field"]))))
            return Invalid("The search criteria must be an array of {field, value, criteria}.");
        lock (_sync)
            return Json(Page(list.Where(item => criteria.All(c => Matches(item, c!))), query));
    }

    /// <summary>A criterion as the client writes it: {field, value, criteria "="}, compared case-insensitively.</summary>
    static bool Matches(JsonObject item, JsonNode criterion)
    {
        var actual = Str(item[Str(criterion["field"])!]);
        // Only the "=" criterion can match in this stub, and it ignores case; Bexio's search also
        // accepts other criteria such as like and comparisons, which here match nothing.
        return Str(criterion["criteria"]) == "=" && string.Equals(actual, Str(criterion["value"]), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Invoices

    public IResult CreateInvoice(JsonNode? body)
    {
        if (body is not JsonObject invoice)
            return Error(400, "The request body is not valid JSON.");
        lock (_sync)
        {
            if (Find(Contacts, Int(invoice["contact_id"]) ?? 0) == null)
                return Invalid("contact_id: the contact does not exist");
            if (invoice["currency_id"] != null && !Company["currencies"]!.AsArray().Any(c => Int(c!["id"]) == Int(invoice["currency_id"])))
                return Invalid("currency_id: the currency does not exist");
            var positions = invoice["positions"] as JsonArray ?? new JsonArray();
            if (positions.OfType<JsonObject>().FirstOrDefault(p => AmountTypes.Contains(Str(p["type"])) && Tax(p["tax_id"]) == null) is { } wrong)
                return Invalid($"positions: the tax {Str(wrong["tax_id"])} does not exist");

            var id = Next("invoice");
            invoice["id"] = id;
            invoice["document_nr"] = $"RE-{Next("invoice_nr"):D5}";
            invoice["kb_item_status_id"] = 7;
            invoice["user_id"] ??= Int(Company["user"]!["id"]);
            invoice["currency_id"] ??= Int(Company["currencies"]![0]!["id"]);
            invoice["mwst_type"] ??= 0;
            invoice["mwst_is_net"] ??= false;
            invoice["is_valid_from"] ??= SwissNow().ToString("yyyy-MM-dd", Inv);
            invoice["is_valid_to"] ??= SwissNow().AddDays(30).ToString("yyyy-MM-dd", Inv);
            invoice["network_link"] = $"https://office.bexio.com/index.php/kb_invoice/show/id/{id}";
            foreach (var position in positions.OfType<JsonObject>())
                position["id"] = Next("position");
            invoice.Remove("positions");
            invoice["positions"] = positions;
            Invoices.Add(invoice);
            Recompute(invoice);
            return Json(invoice, 201);
        }
    }

    /// <summary>Totals from the positions (amount × unit price less discount percent), the tax rates, the discount
    /// lines and the currency's round factor; the status follows the payments once the invoice is issued.</summary>
    void Recompute(JsonObject invoice)
    {
        var taxed = (Int(invoice["mwst_type"]) ?? 0) == 0;
        var isNet = Bool(invoice["mwst_is_net"]) ?? false;
        var groups = new SortedDictionary<decimal, decimal>();
        decimal discount = 0, percent = 0, gross = 0, net = 0, taxes = 0;
        foreach (var position in invoice["positions"]!.AsArray().OfType<JsonObject>())
        {
            if (AmountTypes.Contains(Str(position["type"])))
            {
                var sum = R2((Dec(position["amount"]) ?? 1) * (Dec(position["unit_price"]) ?? 0) * (1 - (Dec(position["discount_in_percent"]) ?? 0) / 100));
                var rate = taxed ? Dec(Tax(position["tax_id"])?["value"]) ?? 0 : 0;
                position["position_total"] = Money(sum);
                position["tax_value"] = rate.ToString("0.##", Inv);
                groups[rate] = groups.GetValueOrDefault(rate) + sum;
            }
            else if (Str(position["type"]) == "KbPositionDiscount" && Dec(position["value"]) is decimal value)
            {
                if (Bool(position["is_percentual"]) == true) percent += value; else discount += value;
            }
        }

        var taxList = new JsonArray();
        foreach (var (rate, sum) in groups)
        {
            var tax = isNet ? R2(sum * rate / 100) : R2(sum * rate / (100 + rate));
            taxes += tax;
            gross += isNet ? sum + tax : sum;
            net += isNet ? sum : sum - tax;
            if (rate != 0)
                taxList.Add(new JsonObject { ["percentage"] = rate.ToString("0.##", Inv), ["value"] = Money(tax) });
        }

        var unrounded = gross - discount - R2(gross * percent / 100);
        var currency = Company["currencies"]!.AsArray().FirstOrDefault(c => Int(c!["id"]) == Int(invoice["currency_id"]));
        var factor = Dec(currency?["round_factor"]) ?? 0.01m;
        var total = factor > 0.01m ? Math.Round(unrounded / factor, MidpointRounding.AwayFromZero) * factor : R2(unrounded);
        var received = Payments.Where(p => Int(p["kb_invoice_id"]) == Int(invoice["id"])).Sum(p => Dec(p["value"]) ?? 0);

        invoice["total_gross"] = Money(gross);
        invoice["total_net"] = Money(net);
        invoice["total_taxes"] = Money(taxes);
        invoice["total_received_payments"] = Money(received);
        // Credit vouchers are not modelled in this stub, so this stays 0.00 and the remaining
        // amount ignores them, while Bexio counts booked credit vouchers here.
        invoice["total_credit_vouchers"] = "0.00";
        invoice["total_remaining_payments"] = Money(Math.Max(0, total - received));
        invoice["total"] = Money(total);
        invoice["total_rounding_difference"] = Money(total - unrounded);
        invoice["taxs"] = taxList;
        if (Int(invoice["kb_item_status_id"]) is 8 or 9 or 16)
            invoice["kb_item_status_id"] = received <= 0 ? 8 : received >= total ? 9 : 16;
        invoice["updated_at"] = Now();
    }

    /// <summary>Runs a change on an existing invoice under the lock; 404 for unknown or deleted ones.</summary>
    IResult OnInvoice(int id, Func<JsonObject, IResult> change)
    {
        lock (_sync)
            return Find(Invoices, id) is { } invoice ? change(invoice) : NotFound();
    }

    static int Status(JsonObject invoice) => Int(invoice["kb_item_status_id"]) ?? 0;

    public IResult GetInvoice(int id) => OnInvoice(id, invoice => Json(invoice));

    public IResult DeleteInvoice(int id) => OnInvoice(id, invoice =>
    {
        if (Status(invoice) != 7)
            return Invalid("Only draft invoices can be deleted.");
        Invoices.Remove(invoice);
        return Success();
    });

    public IResult Issue(int id) => OnInvoice(id, invoice =>
    {
        if (Status(invoice) != 7)
            return Invalid("Only draft invoices can be issued.");
        invoice["kb_item_status_id"] = 8;
        Recompute(invoice);
        return Success();
    });

    public IResult Cancel(int id) => OnInvoice(id, invoice =>
    {
        if (Status(invoice) != 8 || Dec(invoice["total_received_payments"]) > 0)
            return Invalid("Only issued invoices without payments can be cancelled.");
        invoice["kb_item_status_id"] = 19;
        invoice["updated_at"] = Now();
        return Success();
    });

    public IResult MarkAsSent(int id) => OnInvoice(id, invoice =>
    {
        if (Status(invoice) == 19)
            return Invalid("A cancelled invoice cannot be marked as sent.");
        if (Status(invoice) == 7)
            invoice["kb_item_status_id"] = 8;
        Recompute(invoice);
        return Success();
    });

    public IResult Send(int id, JsonNode? body) => OnInvoice(id, invoice =>
    {
        if (string.IsNullOrWhiteSpace(Str(body?["recipient_email"])) || string.IsNullOrWhiteSpace(Str(body?["subject"])) || string.IsNullOrWhiteSpace(Str(body?["message"])))
            return Invalid("recipient_email, subject and message are required.");
        if (Status(invoice) == 19)
            return Invalid("A cancelled invoice cannot be sent.");
        if (Status(invoice) == 7 && Bool(body!["mark_as_open"]) == true)
            invoice["kb_item_status_id"] = 8;
        // Nothing is e-mailed: the request is only stored in SentMails with the invoice id and a
        // timestamp, whereas Bexio's send endpoint delivers the invoice to the recipient.
        var mail = body!.DeepClone().AsObject();
        mail["kb_invoice_id"] = id;
        mail["sent_at"] = Now();
        SentMails.Add(mail);
        Recompute(invoice);
        return Success();
    });

    public IResult AddCustomPosition(int id, JsonNode? body) => OnInvoice(id, invoice =>
    {
        if (body is not JsonObject position)
            return Error(400, "The request body is not valid JSON.");
        if (Status(invoice) != 7)
            return Invalid("Positions can only be added to draft invoices.");
        if (Tax(position["tax_id"]) == null)
            return Invalid("tax_id: the tax does not exist");
        position["id"] = Next("position");
        position["type"] = "KbPositionCustom";
        invoice["positions"]!.AsArray().Add(position);
        Recompute(invoice);
        return Json(position, 201);
    });

    public IResult ListPayments(int id) => OnInvoice(id, _ => Json(new JsonArray(Payments.Where(p => Int(p["kb_invoice_id"]) == id).Select(p => (JsonNode?)p.DeepClone()).ToArray())));

    public IResult CreatePayment(int id, JsonNode? body) => OnInvoice(id, invoice =>
    {
        if (body is not JsonObject payment)
            return Error(400, "The request body is not valid JSON.");
        if (Status(invoice) is not (8 or 16))
            return Invalid("Payments can only be booked on open invoices.");
        if (Dec(payment["value"]) is not > 0 || !DateTime.TryParseExact(Str(payment["date"]), "yyyy-MM-dd", Inv, DateTimeStyles.None, out _))
            return Invalid("value: must be greater than 0", "date: must be a date (yyyy-MM-dd)");
        if (Int(payment["bank_account_id"]) is int bank && !Company["bank_accounts"]!.AsArray().Any(b => Int(b!["id"]) == bank))
            return Invalid("bank_account_id: the bank account does not exist");
        payment["id"] = Next("payment");
        payment["kb_invoice_id"] = id;
        payment["value"] = Money(Dec(payment["value"])!.Value);
        payment["title"] ??= $"Zahlung {Str(invoice["document_nr"])}";
        payment["is_client_account_redemption"] ??= false;
        payment["is_cash_discount"] ??= false;
        payment["kb_credit_voucher_id"] = null;
        Payments.Add(payment);
        Recompute(invoice);
        return Json(payment, 201);
    });

    public IResult Pdf(int id) => OnInvoice(id, invoice =>
    {
        var contact = Find(Contacts, Int(invoice["contact_id"]) ?? 0);
        var profile = Company["company_profile"]![0]!;
        var currency = Str(Company["currencies"]!.AsArray().FirstOrDefault(c => Int(c!["id"]) == Int(invoice["currency_id"]))?["name"]);
        var lines = new List<string>
        {
            $"{Str(profile["name"])}, {Str(profile["address"])} {Str(profile["address_nr"])}, {Str(profile["postcode"])} {Str(profile["city"])}", "",
            $"{Str(contact?["name_2"])} {Str(contact?["name_1"])}".Trim(),
            $"{Str(contact?["street_name"])} {Str(contact?["house_number"])}".Trim(),
            $"{Str(contact?["postcode"])} {Str(contact?["city"])}".Trim(), "",
            $"Rechnung {Str(invoice["document_nr"])}   Datum {Str(invoice["is_valid_from"])}   {Str(invoice["title"])}", ""
        };
        foreach (var position in invoice["positions"]!.AsArray().OfType<JsonObject>())
        {
            var text = Str(position["text"])?.Split('\n')[0] ?? "";
            lines.Add(AmountTypes.Contains(Str(position["type"]))
                ? $"{(Dec(position["amount"]) ?? 1).ToString("0.##", Inv)} x {text}   à {Money(Dec(position["unit_price"]) ?? 0)}   {Str(position["position_total"])}"
                : Dec(position["value"]) is decimal value ? $"{text}   -{Money(value)}" : text);
        }
        lines.Add("");
        lines.AddRange(invoice["taxs"]!.AsArray().Select(tax => $"MWST {Str(tax!["percentage"])}%   {Str(tax["value"])}"));
        lines.Add($"Total {currency} {Str(invoice["total"])}");
        // The PDF holds plain text lines only, not the designed invoice layout that Bexio renders.
        var pdf = PdfWriter.Write(lines);
        return Json(new JsonObject { ["name"] = $"{Str(invoice["document_nr"])}.pdf", ["size"] = pdf.Length, ["mime"] = "application/pdf", ["content"] = Convert.ToBase64String(pdf) });
    });

    #endregion
}

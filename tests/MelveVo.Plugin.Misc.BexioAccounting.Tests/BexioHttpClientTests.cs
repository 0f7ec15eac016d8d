/*
 * Exercises BexioHttpClient end to end against BexioServer and its Store, which the tests read and
 * sometimes edit directly. xUnit builds one PluginServices fixture for the whole class, so every
 * test shares its services and the server's store, and records made by one test stay visible to
 * the next. For that reason e-mails, article codes and API references carry fresh GUIDs, and tests
 * that edit the store restore it in finally. Most tests use a personal-access-token connection
 * from Pat. The rate-limit test builds its own client around a handler that fakes one 429, and the
 * OAuth test walks the authorize redirect, code exchange, refresh rotation and revocation.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

public class BexioHttpClientTests : IClassFixture<PluginServices>
{
    private readonly PluginServices _services;
    /// <summary>
    /// Resolved from the shared fixture in each test's constructor; the 429 test builds a separate
    /// client with ActivatorUtilities instead.
    /// </summary>
    private readonly BexioHttpClient _client;

    public BexioHttpClientTests(PluginServices services)
    {
        _services = services;
        _client = services.Get<BexioHttpClient>();
    }

    /// <summary>A personal-access-token connection as BexioAccountingService.CreateConnectionAsync builds it from the settings.</summary>
    private static BexioConnection Pat(string companyId = "1", string token = BexioServer.Token) =>
        new() { StoreId = 0, Mode = ConnectionMode.PersonalAccessToken, AccessToken = token, RefreshToken = string.Empty, CompanyId = companyId, UserId = 1 };

    /// <summary>
    /// Creates a new contact with a unique mail and a draft invoice for it, one custom position per
    /// (amount, unit price, tax id) line. The GUID in ApiReference keeps the reference unique in
    /// the shared store, and isNet sets MwstIsNet, which decides whether prices count as net or
    /// gross.
    /// </summary>
    private async Task<BexioInvoice> CreateInvoiceAsync(BexioConnection connection, int currencyId, bool isNet, params (decimal Amount, decimal Price, int TaxId)[] lines)
    {
        var contact = await _client.CreateContactAsync(connection, new BexioContact { ContactTypeId = 2, Name1 = "Muster", Name2 = "Anna", City = "Bern", Mail = $"{Guid.NewGuid():N}@example.ch" });
        var invoice = await _client.CreateInvoiceAsync(connection, new BexioInvoice
        {
            ContactId = contact.Data.Id, CurrencyId = currencyId, MwstType = 0, MwstIsNet = isNet, Title = "Bestellung 1001", ApiReference = $"BEXIO-0-1001-{Guid.NewGuid():N}",
            Positions = lines.Select(line => new BexioPosition { Type = "KbPositionCustom", Amount = line.Amount, UnitPrice = line.Price, TaxId = line.TaxId, Text = "Tasse" }).ToList()
        });
        // Data?.Id > 0 is false when Data or Id is null, so a failed create stops the test here
        // with the client's Error as the message.
        Assert.True(invoice.Data?.Id > 0, invoice.Error);
        return invoice.Data;
    }

    /// <summary>
    /// Both cases use 2 × 10.01 plus 1 × 5.55 = 25.57. With gross prices the 1.64 of taxes lies
    /// inside the total, which is rounded to 25.55. With net prices 1.76 of tax is added, so 25.57
    /// + 1.76 = 27.33.
    /// </summary>
    [Theory]
    [InlineData(1, false, "25.55", "1.64")] // CHF, gross prices: 25.57 rounded to 0.05
    [InlineData(2, true, "27.33", "1.76")]  // EUR, net prices: tax added per rate
    public async Task A_contact_and_an_invoice_are_created_and_read_back_with_the_computed_totals(int currencyId, bool isNet, string total, string taxes)
    {
        var connection = Pat();
        var created = await CreateInvoiceAsync(connection, currencyId, isNet, (2, 10.01m, 28), (1, 5.55m, 29));

        var invoice = (await _client.GetInvoiceAsync(connection, created.Id.Value)).Data;
        // A newly created invoice reads back with status 7. Total and taxes come from the server,
        // because the create request sends only the positions.
        Assert.Equal((7, decimal.Parse(total, CultureInfo.InvariantCulture), decimal.Parse(taxes, CultureInfo.InvariantCulture), 2),
            (invoice.StatusId, invoice.Total, invoice.TotalTaxes, invoice.Positions.Count));
        // No payment exists yet, so the whole total is still open.
        Assert.Equal(invoice.Total, invoice.TotalRemainingPayments);
        // The document number is assigned on creation; the request sets none.
        Assert.False(string.IsNullOrEmpty(invoice.DocumentNr));
        var contact = await _client.GetContactAsync(connection, invoice.ContactId.Value);
        Assert.Equal(("Muster", "Anna"), (contact.Data.Name1, contact.Data.Name2));
    }

    [Fact]
    public async Task Issue_payment_cancel_and_delete_change_the_status()
    {
        var connection = Pat();
        // Null when the invoice can no longer be read, as after a delete.
        async Task<int?> StatusAsync(int id) => (await _client.GetInvoiceAsync(connection, id)).Data?.StatusId;

        var paid = (await CreateInvoiceAsync(connection, 2, false, (1, 100m, 28))).Id.Value;
        // Issuing moves the invoice from status 7 to 8.
        Assert.True((await _client.IssueInvoiceAsync(connection, paid)).IsSuccess);
        Assert.Equal(8, await StatusAsync(paid));
        // Pays 100 in two parts. After 40 the status is 16, and after the remaining 60 the invoice
        // is fully paid and the status is 9.
        foreach (var (value, status) in new[] { (40m, 16), (60m, 9) })
        {
            // FormatDate turns the date into the string form the payment request carries.
            var payment = await _client.CreateInvoicePaymentAsync(connection, paid, new BexioPayment { Date = BexioHttpClient.FormatDate(DateTime.Today), Value = value, BankAccountId = 2 });
            Assert.True(payment.Data?.Id > 0, payment.Error);
            Assert.Equal(status, await StatusAsync(paid));
        }
        // The payments come back in the order they were made.
        Assert.Equal(new decimal?[] { 40m, 60m }, (await _client.GetInvoicePaymentsAsync(connection, paid)).Data.Select(payment => payment.Value));
        // a paid invoice is not cancelled: the refund falls back to a manual one on this validation error
        Assert.True((await _client.CancelInvoiceAsync(connection, paid)).IsValidationError);

        // An issued but unpaid invoice can be cancelled and then reads back with status 19.
        var cancelled = (await CreateInvoiceAsync(connection, 2, false, (1, 50m, 28))).Id.Value;
        await _client.IssueInvoiceAsync(connection, cancelled);
        Assert.True((await _client.CancelInvoiceAsync(connection, cancelled)).IsSuccess);
        Assert.Equal(19, await StatusAsync(cancelled));

        // A draft that was never issued is deleted outright. Reading it afterwards gives a 404,
        // which the response reports as IsNotFound.
        var draft = (await CreateInvoiceAsync(connection, 2, false, (1, 50m, 28))).Id.Value;
        Assert.True((await _client.DeleteInvoiceAsync(connection, draft)).IsSuccess);
        Assert.True((await _client.GetInvoiceAsync(connection, draft)).IsNotFound);
    }

    [Fact]
    public async Task The_invoice_pdf_comes_back_as_bytes()
    {
        var connection = Pat();
        var invoice = await CreateInvoiceAsync(connection, 2, true, (2, 10.01m, 28), (1, 5.55m, 29));

        // Content holds the PDF as Base64 text, so it is trimmed of surrounding whitespace before
        // decoding.
        var pdf = await _client.GetInvoicePdfAsync(connection, invoice.Id.Value);

        // Latin1 maps each byte to exactly one char, so the binary PDF can be searched as text
        // without decoding failures.
        var text = Encoding.Latin1.GetString(Convert.FromBase64String(pdf.Data.Content.Trim()));
        Assert.StartsWith("%PDF", text);
        Assert.Contains(invoice.DocumentNr, text);
        // These are the same net lines as the EUR case of the totals theory, so the printed total
        // is 27.33.
        Assert.Contains("Total EUR 27.33", text);
    }

    /// <summary>
    /// Each decoy's key contains the wanted one: "x" + mail ends with the mail, and code + "-2"
    /// begins with the code. Assert.Single therefore shows the search matches the whole value, not
    /// a part of it.
    /// </summary>
    [Fact]
    public async Task A_search_finds_by_its_criterion()
    {
        var connection = Pat();
        var mail = $"{Guid.NewGuid():N}@example.ch";
        var wanted = await _client.CreateContactAsync(connection, new BexioContact { ContactTypeId = 1, Name1 = "Gesucht AG", Mail = mail });
        await _client.CreateContactAsync(connection, new BexioContact { ContactTypeId = 1, Name1 = "Andere AG", Mail = "x" + mail });
        Assert.Equal(wanted.Data.Id, Assert.Single((await _client.FindContactsByEmailAsync(connection, mail)).Data).Id);

        var code = $"SKU-{Guid.NewGuid():N}";
        var article = await _client.CreateArticleAsync(connection, new BexioArticle { ArticleTypeId = 1, InternCode = code, InternName = "Tasse" });
        await _client.CreateArticleAsync(connection, new BexioArticle { ArticleTypeId = 1, InternCode = code + "-2", InternName = "Teller" });
        Assert.Equal(article.Data.Id, Assert.Single((await _client.FindArticlesAsync(connection, code)).Data).Id);
    }

    [Fact]
    public async Task A_list_longer_than_a_page_is_read_whole()
    {
        // Company is the server's live data, so the change below is seen by the next request and
        // must be undone.
        var company = BexioServer.Store.Company;
        var countries = company["countries"]!;
        // Adds 500 countries with ids 10001 to 10500 after the existing ones. DeepClone is needed
        // because a JsonNode that already belongs to the original array cannot be added to another
        // array.
        var longer = new JsonArray(countries.AsArray().Select(country => country!.DeepClone())
            .Concat(Enumerable.Range(1, 500).Select(i => (JsonNode)new JsonObject { ["id"] = 10000 + i, ["name"] = $"Land {i}", ["iso_3166_alpha2"] = $"Q{i}" })).ToArray());
        company["countries"] = longer;
        try
        {
            // Passes only if GetCountriesAsync follows every page and returns the old and new
            // countries together.
            Assert.Equal(longer.Count, (await _client.GetCountriesAsync(Pat())).Data.Count);
        }
        finally
        {
            // Puts the original array back so other tests sharing the store see the usual
            // countries.
            company["countries"] = countries;
        }
    }

    [Fact]
    public async Task An_error_body_becomes_the_responses_message()
    {
        var invalid = await _client.CreateContactAsync(Pat(), new BexioContact { ContactTypeId = 3 });
        Assert.True(invalid.IsValidationError);
        // The 422 text joins the server's message with each field error, and ErrorCode carries the
        // status code as a string.
        Assert.Equal(("HTTP 422: Your request was understood, but it contains invalid data. contact_type_id: must be 1 or 2 name_1: must not be empty", "422"), (invalid.Error, invalid.ErrorCode));

        var missing = await _client.GetContactAsync(Pat(), 999999);
        Assert.True(missing.IsNotFound);
        Assert.Equal("HTTP 404: The requested resource could not be found.", missing.Error);

        // An unknown token counts as both an authorization error and a connection problem. More
        // text follows the 401 message, hence StartsWith.
        var refused = await _client.GetCurrentUserAsync(Pat(token: "unknown-pat"));
        Assert.True(refused.IsAuthorizationError && refused.IsConnectionProblem);
        Assert.StartsWith("HTTP 401: The access token is missing, invalid or expired.", refused.Error);
    }

    /// <summary>
    /// Answers the first request with a 429 and a Retry-After of the given seconds without sending
    /// it on. Every later request goes to the server through the inner SocketsHttpHandler.
    /// </summary>
    private sealed class TooManyRequestsOnce(int retryAfterSeconds) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Counts every attempt, including the faked one.
        /// </summary>
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (++Calls > 1)
                return base.SendAsync(request, cancellationToken);
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("{\"message\":\"Too many requests.\"}") };
            // A TimeSpan gives a delta-seconds Retry-After, such as 120, rather than a date.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(retryAfterSeconds));
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// With 1 second the client waits and resends, so the handler sees 2 calls. 120 seconds is more
    /// than the client waits, so it returns after 1 call and marks the result as rate-limited.
    /// </summary>
    [Theory]
    [InlineData(1, true, 2)]    // waits as told, then the POST is sent again
    [InlineData(120, false, 1)] // longer than the client waits: gives up and reports when to retry
    public async Task A_429_with_Retry_After_is_retried(int retryAfterSeconds, bool success, int calls)
    {
        var handler = new TooManyRequestsOnce(retryAfterSeconds);
        // ActivatorUtilities uses the given HttpClient for the matching constructor parameter and
        // resolves all other parameters from the fixture's scope, so only this client sees the
        // faked 429.
        var client = ActivatorUtilities.CreateInstance<BexioHttpClient>(_services.Scope.ServiceProvider, new HttpClient(handler));
        // a company of its own: a 429 holds back every later request of its rate-limit key
        var connection = Pat($"rate-{Guid.NewGuid():N}");
        // Taken before the request; both the measured wait and RetryAtUtc are compared to it.
        var started = DateTime.UtcNow;

        var result = await client.CreateContactAsync(connection, new BexioContact { ContactTypeId = 1, Name1 = "Retry AG" });

        Assert.Equal((success, calls), (result.IsSuccess, handler.Calls));
        // In the 120-second case, RetryAtUtc must lie at least 119 seconds after the start, so the
        // check allows one second less than Retry-After.
        if (success)
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(retryAfterSeconds));
        else
            Assert.True(result.IsRateLimited && result.RetryAtUtc >= started.AddSeconds(retryAfterSeconds - 1));
    }

    /// <summary>
    /// The payload is the middle, Base64url part of a JWT. Only a numeric exp yields a date, read
    /// as Unix seconds in UTC.
    /// </summary>
    [Theory]
    [InlineData("{\"sub\":\"??>a\",\"exp\":1767225600}", "2026-01-01")]
    [InlineData("{\"sub\":\"??>\",\"exp\":\"1767225600\"}", null)] // exp must be a number
    [InlineData("{\"sub\":\"??>\",\"iat\":1767225600}", null)]
    [InlineData(null, null)] // an opaque token
    public void The_expiry_of_a_personal_access_token_is_read_from_its_exp_claim(string? payload, string? expected)
    {
        // Base64url is standard Base64 with the padding dropped and + and / replaced by - and _.
        static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Builds header.payload.signature from the parts. A null payload uses BexioServer.Token as
        // it stands.
        var token = payload == null ? BexioServer.Token : Base64Url("{\"alg\":\"RS256\"}") + "." + Base64Url(payload) + ".c2ln";

        // DateTime equality compares ticks only, so the parsed date of unspecified kind matches a
        // UTC result with the same ticks.
        Assert.Equal(expected == null ? null : DateTime.Parse(expected, CultureInfo.InvariantCulture), BexioHttpClient.ReadTokenExpiry(token));
    }

    [Fact]
    public async Task A_refresh_grant_rotates_the_refresh_token()
    {
        const string clientId = "shop-app", secret = "app-secret", redirectUri = "https://shop.example.ch/Plugins/BexioAccounting/OAuthCallback";
        // Redirects are not followed, so the authorize endpoint's redirect to the callback can be
        // read from its Location header.
        using var browser = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });
        var state = BexioHttpClient.CreateState();
        var callback = QueryHelpers.ParseQuery((await browser.GetAsync(BexioHttpClient.BuildAuthorizationUrl(clientId, redirectUri, state))).Headers.Location.Query);
        // The state sent in the authorization URL comes back unchanged in the callback.
        Assert.Equal(state, callback["state"].ToString());

        var (token, error) = await _client.ExchangeCodeAsync(clientId, secret, callback["code"], redirectUri);
        Assert.Null(error);
        // An authorization code works only once; the second exchange returns an error instead of a
        // token.
        Assert.StartsWith("Der Autorisierungscode ist abgelaufen", (await _client.ExchangeCodeAsync(clientId, secret, callback["code"], redirectUri)).Error);

        string saved = null;
        // No access token is given, so the first request has to get one through the refresh grant.
        // SaveRefreshTokenAsync captures whatever the client hands back for storage.
        var connection = new BexioConnection
        {
            Mode = ConnectionMode.OAuth, ClientId = clientId, ClientSecret = secret, RefreshToken = token.RefreshToken, CompanyId = "1", UserId = 1,
            SaveRefreshTokenAsync = refreshToken => Task.FromResult(saved = refreshToken)
        };
        // Fetching the access token here rotates the refresh token. Afterwards the connection
        // holds a new one, the callback has saved it, and the server no longer knows the old one.
        Assert.Equal(1, (await _client.GetCurrentUserAsync(connection)).Data?.Id);
        Assert.NotEqual(token.RefreshToken, connection.RefreshToken);
        Assert.Equal(connection.RefreshToken, saved);
        Assert.False(BexioServer.Store.RefreshTokens.ContainsKey(token.RefreshToken));

        // once revoked, the refresh grant is refused
        Assert.Null(await _client.RevokeRefreshTokenAsync(clientId, secret, saved));
        // Empties the static access-token cache; without this, the cached token would be reused
        // and the revoked refresh token never presented.
        BexioHttpClient.ClearAccessTokens();
        // The refresh grant with the revoked token is refused, and the invalid_grant reply shows
        // up in Error.
        Assert.Contains("invalid_grant", (await _client.GetAccessTokenAsync(connection)).Error);
    }
}

// Stand-in for the Bexio API: the host and its routes (REST API, OAuth sign-in, licence server that always refuses).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace BexioApi;

public class Program
{
    public static void Main(string[] args) => BuildApp(args).Run();

    public static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<BexioStore>();
        var app = builder.Build();
        var s = app.Services.GetRequiredService<BexioStore>();

        // API calls: bearer token (a configured personal access token or an issued OAuth token) and rate-limit headers
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (path.StartsWith("/2.0/") || path.StartsWith("/3.0/"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
                if (!s.IsAuthorized(token))
                {
                    await BexioStore.Error(401, "The access token is missing, invalid or expired.").ExecuteAsync(context);
                    return;
                }

                var (limit, remaining, reset) = s.Count(token);
                context.Response.Headers["ratelimit-limit"] = limit.ToString();
                context.Response.Headers["ratelimit-remaining"] = Math.Max(0, remaining).ToString();
                context.Response.Headers["ratelimit-reset"] = reset.ToString();
                if (remaining < 0)
                {
                    await BexioStore.Error(429, "Too many requests.").ExecuteAsync(context);
                    return;
                }
            }

            await next();
        });

        // company data (the "/3.0/2026/..." paths as the client writes them)
        app.MapGet("/3.0/2026/me", (HttpRequest r) => s.List("user", r.Query));
        app.MapGet("/3.0/2026/company_profile", (HttpRequest r) => s.List("company_profile", r.Query));
        app.MapGet("/3.0/2026/currencies", (HttpRequest r) => s.List("currencies", r.Query));
        app.MapGet("/3.0/taxes", (HttpRequest r) => s.List("taxes", r.Query));
        app.MapGet("/3.0/banking/accounts", (HttpRequest r) => s.List("bank_accounts", r.Query));
        app.MapGet("/2.0/accounts", (HttpRequest r) => s.List("accounts", r.Query));
        app.MapGet("/2.0/unit", (HttpRequest r) => s.List("units", r.Query));
        app.MapGet("/2.0/payment_type", (HttpRequest r) => s.List("payment_types", r.Query));
        app.MapGet("/2.0/language", (HttpRequest r) => s.List("languages", r.Query));
        app.MapGet("/2.0/country", (HttpRequest r) => s.List("countries", r.Query));

        // contacts and articles
        app.MapPost("/2.0/contact", async (HttpRequest r) => s.CreateContact(await ReadJson(r)));
        app.MapPost("/2.0/contact/search", async (HttpRequest r) => s.Search(s.Contacts, await ReadJson(r), r.Query));
        app.MapGet("/3.0/2026/contact/{id:int}", (int id) => s.Get(s.Contacts, id));
        app.MapPost("/2.0/article", async (HttpRequest r) => s.CreateArticle(await ReadJson(r)));
        app.MapPost("/2.0/article/search", async (HttpRequest r) => s.Search(s.Articles, await ReadJson(r), r.Query));

        // invoices
        const string invoice = "/2.0/kb_invoice/{id:int}";
        app.MapPost("/2.0/kb_invoice", async (HttpRequest r) => s.CreateInvoice(await ReadJson(r)));
        app.MapGet(invoice, (int id) => s.GetInvoice(id));
        app.MapDelete(invoice, (int id) => s.DeleteInvoice(id));
        app.MapPost(invoice + "/kb_position_custom", async (int id, HttpRequest r) => s.AddCustomPosition(id, await ReadJson(r)));
        app.MapPost(invoice + "/issue", (int id) => s.Issue(id));
        app.MapPost(invoice + "/cancel", (int id) => s.Cancel(id));
        app.MapPost(invoice + "/mark_as_sent", (int id) => s.MarkAsSent(id));
        app.MapPost(invoice + "/send", async (int id, HttpRequest r) => s.Send(id, await ReadJson(r)));
        app.MapGet(invoice + "/pdf", (int id) => s.Pdf(id));
        app.MapGet(invoice + "/payment", (int id) => s.ListPayments(id));
        app.MapPost(invoice + "/payment", async (int id, HttpRequest r) => s.CreatePayment(id, await ReadJson(r)));

        // OAuth sign-in (no login page: authorize answers at once with a code)
        const string oauth = "/realms/bexio/protocol/openid-connect";
        app.MapGet(oauth + "/auth", (HttpRequest r) =>
        {
            var redirectUri = r.Query["redirect_uri"].ToString();
            var code = s.CreateCode(r.Query["client_id"].ToString(), redirectUri, r.Query["scope"].ToString());
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, new Dictionary<string, string?> { ["code"] = code, ["state"] = r.Query["state"], ["session_state"] = BexioStore.Random(12) }));
        });
        app.MapPost(oauth + "/token", async (HttpRequest r) => s.Token(await r.ReadFormAsync()));
        app.MapPost(oauth + "/revoke", async (HttpRequest r) => s.Revoke(await r.ReadFormAsync()));

        // licence server: refuses every request
        app.Map("/licence/{**rest}", () => Results.Json(new { message = "Licence refused" }, statusCode: 403));

        app.MapFallback(() => BexioStore.Error(404, "The requested resource could not be found."));

        return app;
    }

    /// <summary>The request body as JSON, or null when there is none or it is not JSON.</summary>
    static async Task<JsonNode?> ReadJson(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body); }
        catch (JsonException) { return null; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// HTTP-Client für die Bexio API 3.0: OAuth-Tokens, Rate-Limit-Drossel, strukturierte Protokollierung.
/// </summary>
/// <param name="zendatraLogger">ZENDATRA-Logger (Plugin-eigene Datei + nop-Log)</param>
/// <param name="httpClient">von nopCommerce verwalteter <see cref="HttpClient" /></param>
/// <param name="logger">nop-Log für Warnungen und Fehler</param>
/// <param name="settingService">nop-Einstellungsdienst, um Debug-Protokollierung zu prüfen</param>
public class BexioHttpClient
{
    #region Fields

    /// <summary>
    /// ZENDATRA-Logger
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;

    /// <summary>
    /// Von nopCommerce verwalteter HTTP-Client
    /// </summary>
    protected readonly HttpClient _httpClient;

    /// <summary>
    /// nop-Log
    /// </summary>
    protected readonly ILogger _logger;

    /// <summary>
    /// nop-Einstellungsdienst
    /// </summary>
    protected readonly ISettingService _settingService;

    /// <summary>
    /// Gibt an, ob die ausführliche Protokollierung aktiv ist
    /// </summary>
    private bool? _showDebugInfo;

    /// <summary>
    /// JSON-Einstellungen für die Bexio API
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal,
        Converters = new List<JsonConverter> { new BexioDecimalConverter() }
    };

    /// <summary>
    /// Zeitschlitz-Reservierungen je Rate-Limit-Schlüssel
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RateLimitSlot> RateLimitSlots = new();

    /// <summary>
    /// OAuth-Zugriffstokens (je App und Erneuerungstoken) mit Verfallszeit
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Token, DateTime ValidUntil, DateTime GeneratedAt)> AccessTokenCache = new();

    /// <summary>
    /// Semaphore, das die Tokenablösung prozessweit serialisiert
    /// </summary>
    private static readonly SemaphoreSlim TokenLock = new(1, 1);

    /// <summary>
    /// Abbildung eines eingelösten auf den danach gültigen Erneuerungstoken
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> AppliedRotations = new();

    #endregion

    #region Ctor

    /// <inheritdoc cref="BexioHttpClient" />
    public BexioHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ILogger logger, ISettingService settingService)
    {
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(BexioAccountingDefaults.UserAgent);

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _logger = logger;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Maskiert einen Token für Logausgaben
    /// </summary>
    /// <param name="secret">Token</param>
    /// <returns>maskierter Token</returns>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        if (secret.Length <= 12)
            return "***";

        var trimmed = secret.Trim();

        return $"***{trimmed[^4..]}";
    }

    /// <summary>
    /// Liefert den Cache-Schlüssel eines Zugriffstokens
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="refreshToken">Erneuerungstoken</param>
    /// <returns>Schlüssel</returns>
    protected static string GetAccessTokenKey(BexioConnection connection, string refreshToken)
    {
        return BexioConnection.GetHash(connection.ClientId?.Trim() + "|" + refreshToken?.Trim());
    }

    /// <summary>
    /// Liefert, ob die ausführliche Protokollierung aktiv ist
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        return _showDebugInfo ??= (await _settingService.LoadSettingAsync<BexioAccountingSettings>()).showDebugInfo;
    }

    /// <summary>
    /// Protokolliert eine Meldung in der ZENDATRA-Logdatei, falls die Protokollierung aktiv ist
    /// </summary>
    /// <param name="message">Meldung</param>
    protected async Task LogMessageAsync(string message)
    {
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Reserviert den nächsten freien API-Zeitschlitz
    /// </summary>
    /// <param name="rateLimitKey">Rate-Limit-Schlüssel (ClientId)</param>
    protected static async Task WaitForSlotAsync(string rateLimitKey)
    {
        var slot = RateLimitSlots.GetOrAdd(rateLimitKey, _ => new());

        TimeSpan delay;
        lock (slot.SyncRoot)
        {
            var now = DateTime.UtcNow;
            var reserved = slot.NextStart > now ? slot.NextStart : now;
            slot.NextStart = reserved.Add(BexioAccountingDefaults.MinRequestInterval);
            delay = reserved - now;
        }

        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);
    }

    /// <summary>
    /// Sperrt die Zeitschlitze nach einer Überlastung bis zur gemeldeten Zeit
    /// </summary>
    /// <param name="rateLimitKey">Rate-Limit-Schlüssel (ClientId)</param>
    /// <param name="delay">Wartezeit</param>
    protected static void DelaySlots(string rateLimitKey, TimeSpan delay)
    {
        var slot = RateLimitSlots.GetOrAdd(rateLimitKey, _ => new());

        lock (slot.SyncRoot)
        {
            var reserved = DateTime.UtcNow.Add(delay);
            if (reserved > slot.NextStart)
                slot.NextStart = reserved;
        }
    }

    /// <summary>
    /// Liest eine Ganzzahl aus einem Antwort-Kopfeintrag
    /// </summary>
    /// <param name="response">Antwort</param>
    /// <param name="name">Kopfeintrag</param>
    /// <returns>Wert oder null</returns>
    protected static int? ReadHeaderNumber(HttpResponseMessage response, string name)
    {
        if (response == null || !response.Headers.TryGetValues(name, out var values))
            return null;

        return int.TryParse(values.FirstOrDefault()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Überträgt die von Bexio gemeldeten Drosselungsdaten in das Ergebnis
    /// </summary>
    /// <typeparam name="TResult">Nutzdatentyp</typeparam>
    /// <param name="result">Ergebnis</param>
    /// <param name="response">Antwort</param>
    /// <param name="rateLimitKey">Rate-Limit-Schlüssel (ClientId)</param>
    protected static void ApplyRateLimitHeaders<TResult>(BexioResponse<TResult> result, HttpResponseMessage response, string rateLimitKey)
    {
        result.RateLimitLimit = ReadHeaderNumber(response, BexioAccountingDefaults.RateLimitLimitHeader);
        result.RateLimitRemaining = ReadHeaderNumber(response, BexioAccountingDefaults.RateLimitRemainingHeader);
        result.RateLimitReset = ReadHeaderNumber(response, BexioAccountingDefaults.RateLimitResetHeader);

        //bei Erschöpfung des Kontingents den Schlüssel für die Rücksetzzeit gesperrt halten
        if (result.RateLimitRemaining is <= BexioAccountingDefaults.RateLimitRemainingThreshold && result.RateLimitReset is int resetSeconds && resetSeconds > 0)
            DelaySlots(rateLimitKey, TimeSpan.FromSeconds(Math.Min(resetSeconds, BexioAccountingDefaults.MaxRetryDelay.TotalSeconds)));
    }

    /// <summary>
    /// Ermittelt die Wartezeit vor dem nächsten Versuch
    /// </summary>
    /// <param name="response">Antwort</param>
    /// <param name="attempt">bisheriger Versuch</param>
    /// <returns>Wartezeit</returns>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        //zuerst die Rücksetzzeit des Kontingents
        if (ReadHeaderNumber(response, BexioAccountingDefaults.RateLimitResetHeader) is int secondsRemaining && secondsRemaining > 0)
            return TimeSpan.FromSeconds(secondsRemaining);

        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is TimeSpan delta && delta > TimeSpan.Zero)
            return delta;

        if (retryAfter?.Date is DateTimeOffset date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Baut die Abfragezeichenfolge einer Anfrage
    /// </summary>
    /// <param name="query">Abfrageparameter</param>
    /// <returns>Abfragezeichenfolge (bei Bedarf führendes ?)</returns>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}").ToList();

        return parameters?.Any() == true ? "?" + string.Join("&", parameters) : string.Empty;
    }

    #region OAuth-Token

    /// <summary>
    /// Fordert ein neues Zugriffstoken am Bexio-Tokenendpunkt an
    /// </summary>
    /// <param name="clientId">App-Kennung</param>
    /// <param name="clientSecret">App-Geheimnis</param>
    /// <param name="form">Formularwerte</param>
    /// <returns>Token und Fehler</returns>
    protected virtual async Task<(BexioTokenResponse Token, string Error, string ErrorCode)> RequestTokenAsync(string clientId, string clientSecret, IList<KeyValuePair<string, string>> form)
    {
        //App-Zugangsdaten werden immer als Formularfelder mitgesendet
        var parameters = new List<KeyValuePair<string, string>>(form)
        {
            new("client_id", clientId?.Trim()),
            new("client_secret", clientSecret?.Trim())
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, BexioAccountingDefaults.TokenUrl) { Content = new FormUrlEncodedContent(parameters) };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var grantType = form.FirstOrDefault(parameter => parameter.Key == "grant_type").Value;

        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            var responseBody = await response.Content.ReadAsStringAsync(timeout.Token);

            if (!response.IsSuccessStatusCode)
            {
                var (message, code) = ParseError((int)response.StatusCode, responseBody);

                await LogMessageAsync($"OAuth-Token {grantType}, {BexioAccountingDefaults.TokenUrl}, ClientId {clientId}{Environment.NewLine}konnte nicht beschafft werden: {message}");

                return (null, message, code);
            }

            var token = JsonConvert.DeserializeObject<BexioTokenResponse>(responseBody, SerializerSettings);
            if (string.IsNullOrEmpty(token?.AccessToken))
                return (null, "Bexio-Tokenendpunkt lieferte kein Zugriffstoken zurück.", token?.Error);

            await LogMessageAsync($"OAuth-Token {grantType}, {BexioAccountingDefaults.TokenUrl}, ClientId {clientId} beschafft, Zugriffstoken {Mask(token.AccessToken)} (gültig {token.ExpiresIn} s), Erneuerungstoken {Mask(token.RefreshToken)} (gültig {token.RefreshExpiresIn} s), Bereich {token.Scope}");

            return (token, null, null);
        }
        catch (OperationCanceledException)
        {
            return (null, "Der Bexio-Tokenendpunkt hat nicht innerhalb der Wartezeit geantwortet.", null);
        }
        catch (HttpRequestException exception)
        {
            return (null, $"Verbindung zum Bexio-Tokenendpunkt fehlgeschlagen: {exception.Message}", null);
        }
    }

    /// <summary>
    /// Liefert den Schlüssel einer Erneuerungstoken-Rotation
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="refreshToken">Erneuerungstoken</param>
    /// <returns>Schlüssel</returns>
    protected static string GetRotationKey(BexioConnection connection, string refreshToken)
    {
        return BexioConnection.GetHash("rotation|" + connection.ClientId?.Trim() + "|" + refreshToken?.Trim());
    }

    /// <summary>
    /// Liefert den aktuell gültigen Erneuerungstoken (gesammelte Rotationen)
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="refreshToken">zuletzt bekannter Erneuerungstoken</param>
    /// <returns>Erneuerungstoken</returns>
    protected static string GetNewestRefreshToken(BexioConnection connection, string refreshToken)
    {
        var current = refreshToken?.Trim();

        for (var step = 0; step < 100000 && !string.IsNullOrEmpty(current); step++)
        {
            if (!AppliedRotations.TryGetValue(GetRotationKey(connection, current), out var next) || string.IsNullOrEmpty(next) || next == current)
                break;

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Speichert einen rotierten OAuth-Erneuerungstoken (mit einem Wiederholungsversuch)
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="refreshToken">neuer Erneuerungstoken</param>
    protected virtual async Task SaveRotatedRefreshTokenAsync(BexioConnection connection, string refreshToken)
    {
        if (connection.SaveRefreshTokenAsync == null)
            return;

        //vorübergehende Speicherfehler mit einem zweiten Versuch abfangen
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await connection.SaveRefreshTokenAsync(refreshToken);

                await LogMessageAsync($"Bexio-Erneuerungstoken für Store {connection.StoreId} rotiert und in der Datenbank gespeichert ({Mask(refreshToken)})");

                break;
            }
            catch (Exception exception)
            {
                if (attempt == 2)
                    await _logger.ErrorAsync($"Der rotierte Bexio-Erneuerungstoken von Store {connection.StoreId} konnte nicht in der Datenbank gespeichert werden. Bei der nächsten sitzungsübergreifenden Anfrage muss die App unter Konfiguration » Plugins » Bexio erneut an Bexio angeschlossen werden.", exception);
            }
        }
    }

    #endregion

    #region Fehlerverarbeitung

    /// <summary>
    /// Wertet das Ergebnis einer Anfrage aus
    /// </summary>
    /// <typeparam name="TResult">Nutzdatentyp</typeparam>
    /// <param name="result">Ergebnis</param>
    /// <param name="response">Antwort</param>
    /// <param name="canRepeat">Anfrage darf wiederholt werden</param>
    /// <param name="connection">Verbindung</param>
    /// <param name="path">Pfad</param>
    /// <returns>Anfrage soll wiederholt werden</returns>
    protected static bool ApplyError<TResult>(BexioResponse<TResult> result, HttpResponseMessage response, bool canRepeat, BexioConnection connection, string path)
    {
        (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.NotAcceptable:
            case HttpStatusCode.LengthRequired:
            case HttpStatusCode.UnsupportedMediaType:
            case HttpStatusCode.UnprocessableEntity:

                result.IsValidationError = true;

                return false;

            case HttpStatusCode.Unauthorized:

                result.IsAuthorizationError = true;

                //ein widerrufener Token ist nach Vergrößerung des Geltungsbereichs möglich; die App erneut anschließen lassen
                result.Error = connection.Mode == ConnectionMode.OAuth
                    ? result.Error + " Der Token wurde möglicherweise nach einer Änderung des Geltungsbereichs widerrufen; schließen Sie die App im Konfigurationsbereich erneut an Bexio an."
                    : $"{result.Error} Genehmigen Sie den in der App konfigurierten Bexio-Access-Token mit einem Bexio-API-Geltungsbereich von 60 und den für die Synchronisation benötigten weiteren Bereichen unter {BexioAccountingDefaults.PatPageUrl}.";

                return false;

            case HttpStatusCode.Forbidden:

                result.IsAuthorizationError = true;

                //403 ist eine fachliche Ablehnung (fehlender Vertrag oder Geltungsbereich)
                result.Error += $" Zugriff verweigert am Endpunkt {path}{(connection.Mode == ConnectionMode.OAuth ? ". Prüfen Sie den API-Vertrag der Organisation und die Plugin-Voraussetzungen unter Konfiguration » Plugins » Bexio." : ". Prüfen Sie den API-Vertrag der Organisation und die Plugin-Voraussetzungen. Bei der Verwendung von Individualaccounts (PAT) prüfen Sie die Geltungsbereiche und Verfallsinformationen des Access Token unter https://office.bexio.com/index.php/pat_user_token.")}";

                return false;

            case HttpStatusCode.NotFound:

                result.IsNotFound = true;

                return false;

            case HttpStatusCode.Conflict:

                result.IsConflict = true;

                return false;

            case HttpStatusCode.TooManyRequests:

                //wiederholen, bis die maximale Anzahl Versuche erreicht ist
                return true;

            default:

                if (result.StatusCode >= 500)
                {
                    if (!canRepeat)
                        result.IsUncertain = true;

                    return canRepeat;
                }

                return false;
        }
    }

    /// <summary>
    /// Protokolliert eine abgeschlossene Anfrage
    /// </summary>
    /// <typeparam name="TResult">Nutzdatentyp</typeparam>
    /// <param name="result">Ergebnis</param>
    /// <param name="attempt">bisheriger Versuch</param>
    /// <param name="token">verwendetes Zugriffstoken</param>
    /// <param name="logBody">Nutzdaten ins Protokoll aufnehmen</param>
    protected async Task LogRequestAsync<TResult>(BexioResponse<TResult> result, int attempt, string token, bool logBody)
    {
        if (!await IsDebugEnabledAsync())
            return;

        await _zendatraLogger.LogMessageAsync($@"Bexio-API-Anfrage Versuch {attempt}: {result.Method} {result.Url} -> {result.StatusCode} in {result.DurationMs} ms, Token {Mask(token)}, {result.RateLimitRemaining}/{result.RateLimitLimit} verbleibend, Rücksetzung in {result.RateLimitReset} s{Environment.NewLine}Anfrage: {Truncate(result.RequestBody, 20000)}{Environment.NewLine}Antwort: {(logBody ? Truncate(result.Body, 20000) : $"{result.Body?.Length ?? 0} Zeichen")}" + (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Fehler: {result.Error}"));
    }

    /// <summary>
    /// Wertet die Fehlerdaten einer Antwort aus (RFC 9457)
    /// </summary>
    /// <param name="statusCode">Statuscode</param>
    /// <param name="body">Antworttext</param>
    /// <returns>Fehlertext und Fehlerschlüssel</returns>
    public static (string Text, string Code) ParseError(int statusCode, string body)
    {
        var prefix = statusCode > 0 ? $"HTTP {statusCode}" : "Netzwerkfehler";

        if (string.IsNullOrWhiteSpace(body))
            return (prefix, null);

        try
        {
            if (JToken.Parse(body) is JObject json)
            {
                var error = json.ToObject<BexioApiError>(JsonSerializer.Create(SerializerSettings));

                //OAuth-Formatfehler (error/error_description) und einfache Schlüssel-Wert-Paare
                if (!string.IsNullOrWhiteSpace(error?.Error))
                    return ($"{prefix}: {error.Error} {error.ErrorDescription}".TrimEnd(), error.Error);

                var errors = new List<string>();

                if (error?.Errors is JArray array)
                    errors.AddRange(array.Select(item => item.Type == JTokenType.String ? item.Value<string>() : item.ToString(Formatting.None)));
                else if (error?.Errors is JObject properties)
                {
                    foreach (var property in properties.Properties())
                    {
                        var value = property.Value is JArray values
                            ? string.Join(", ", values.Select(item => item.Type == JTokenType.String ? item.Value<string>() : item.ToString(Formatting.None)))
                            : property.Value.Type == JTokenType.String ? property.Value.Value<string>() : property.Value.ToString(Formatting.None);

                        errors.Add($"{property.Name}: {value}");
                    }
                }
                else if (error?.Errors is JToken single && single.Type == JTokenType.String)
                    errors.Add(single.Value<string>());

                var messages = new[] { error?.Message }.Concat(errors).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()).Distinct().ToList();
                if (messages.Any())
                    return (prefix + ": " + string.Join(" ", messages), error?.ErrorCode?.ToString(CultureInfo.InvariantCulture));
            }
        }
        catch
        {
            //unlesbare Antwort im Rohtext anzeigen
        }

        return ($"{prefix}: {Truncate(body, 500)}", null);
    }

    #endregion

    #region Formatierung

    /// <summary>
    /// Formatiert ein Datum im von Bexio erwarteten Format
    /// </summary>
    /// <param name="date">Datum</param>
    /// <returns>Datum im Format JJJJ-MM-TT</returns>
    public static string FormatDate(DateTime date)
    {
        return date.ToString(BexioAccountingDefaults.DateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formatiert einen Betrag im von Bexio erwarteten Format (unabhängig von der Kultur)
    /// </summary>
    /// <param name="amount">Betrag</param>
    /// <returns>Betrag</returns>
    public static string FormatAmount(decimal amount)
    {
        return Math.Round(amount, 6, MidpointRounding.AwayFromZero).ToString(BexioAccountingDefaults.AmountFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wandelt das von Bexio gelieferte Datum (in schweizer Ortszeit) in UTC um
    /// </summary>
    /// <param name="value">von Bexio gelieferte Uhrzeit</param>
    /// <returns>Uhrzeit in UTC</returns>
    public static DateTime? ParseDateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        //Angaben mit Offset oder Z direkt nach UTC umrechnen
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offsetTime) &&
            (value.Contains('+') || value.EndsWith("Z", StringComparison.InvariantCultureIgnoreCase)))
        {
            return offsetTime.UtcDateTime;
        }

        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
            return null;

        //von Bexio gemeldete Uhrzeiten liegen in schweizer Ortszeit
        try
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), GetSwissTimeZone());
        }
        catch
        {
            return DateTime.SpecifyKind(localTime, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Liefert die schweizer Zeitzone
    /// </summary>
    /// <returns>Zeitzone (oder UTC als Ausweichlösung)</returns>
    public static TimeZoneInfo GetSwissTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(BexioAccountingDefaults.TimeZoneId);
        }
        catch
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Central Europe Standard Time");
            }
            catch
            {
                return TimeZoneInfo.Utc;
            }
        }
    }

    /// <summary>
    /// Liefert das heutige Datum in der schweizer Ortszeit
    /// </summary>
    /// <returns>Datum</returns>
    public static DateTime GetSwissToday()
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetSwissTimeZone()).Date;
    }

    /// <summary>
    /// Wandelt einen UTC-Zeitpunkt in das Datum der schweizer Ortszeit um
    /// </summary>
    /// <param name="utcDate">UTC-Zeitpunkt</param>
    /// <returns>Datum in der schweizer Ortszeit</returns>
    public static DateTime ToSwissDate(DateTime utcDate)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetSwissTimeZone()).Date;
    }

    /// <summary>
    /// Kürzt einen Text für Protokolleintragungen
    /// </summary>
    /// <param name="text">Text</param>
    /// <param name="maxLength">maximale Länge</param>
    /// <returns>gekürzter Text</returns>
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text[..maxLength] + " …(gekürzt)";
    }

    /// <summary>
    /// Erzeugt einen OAuth-Schutztext (nicht ratbar, URL-sicher)
    /// </summary>
    /// <returns>Schutztext</returns>
    public static string CreateState()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Baut die Anmelde-URL für den Aufruf im Browser
    /// </summary>
    /// <param name="clientId">App-Kennung</param>
    /// <param name="redirectUri">Weiterleitungsadresse</param>
    /// <param name="state">Schutztext</param>
    /// <returns>Anmelde-URL</returns>
    public static string BuildAuthorizationUrl(string clientId, string redirectUri, string state)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", clientId?.Trim()),
            new("redirect_uri", redirectUri),
            new("scope", BexioAccountingDefaults.Scope),
            new("state", state)
        };

        return BexioAccountingDefaults.AuthorizeUrl + BuildQuery(parameters);
    }

    /// <summary>
    /// Ermittelt das Ablaufdatum eines Zugriffstokens aus seiner Nutzlast (nur zur Anzeige)
    /// </summary>
    /// <param name="token">Zugriffstoken</param>
    /// <returns>Ablaufdatum oder null</returns>
    public static DateTime? ReadTokenExpiry(string token)
    {
        var parts = token?.Trim().Split('.');
        if (parts == null || parts.Length < 2)
            return null;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var expiry = claims["exp"];

            return expiry == null || expiry.Type != JTokenType.Integer && expiry.Type != JTokenType.Float
                ? null
                : DateTimeOffset.FromUnixTimeSeconds(expiry.Value<long>()).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Liefert den aktuell gültigen Erneuerungstoken der Verbindung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Erneuerungstoken</returns>
    public static string GetCurrentRefreshToken(BexioConnection connection)
    {
        return connection == null ? null : GetNewestRefreshToken(connection, connection.RefreshToken);
    }

    /// <summary>
    /// Löscht alle zwischengespeicherten Zugriffstokens (z. B. nach Änderung der Zugangsdaten im Administrationsbereich)
    /// </summary>
    public static void ClearAccessTokens()
    {
        AccessTokenCache.Clear();
    }

    #endregion

    #region Zugriffstoken

    /// <summary>
    /// Tauscht einen Autorisierungscode am Bexio-Tokenendpunkt gegen ein Zugriffstoken und einen Erneuerungstoken
    /// </summary>
    /// <param name="clientId">App-Kennung</param>
    /// <param name="clientSecret">App-Geheimnis</param>
    /// <param name="code">Autorisierungscode</param>
    /// <param name="redirectUri">Weiterleitungsadresse</param>
    /// <returns>Token (null im Fehlerfall) und Fehlertext</returns>
    public virtual async Task<(BexioTokenResponse Token, string Error)> ExchangeCodeAsync(string clientId, string clientSecret, string code, string redirectUri)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (null, "Plugin zuerst mit App-Kennung und App-Geheimnis konfigurieren, bevor die App an Bexio angeschlossen wird.");

        var (token, error, errorCode) = await RequestTokenAsync(clientId, clientSecret, new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("redirect_uri", redirectUri)
        });

        if (token == null)
        {
            return string.Equals(errorCode, "invalid_grant", StringComparison.InvariantCultureIgnoreCase)
                ? (null, $"Der Autorisierungscode ist abgelaufen oder wurde bereits verwendet; beginnen Sie die Anmeldung erneut. {error}")
                : (null, error);
        }

        //Erneuerungstoken ist für den Dauerbetrieb zwingend
        if (string.IsNullOrWhiteSpace(token.RefreshToken))
            return (null, "Bexio hat keinen Erneuerungstoken zurückgeliefert; die App besitzt dafür wahrscheinlich noch keinen Vertrag.");

        return (token, null);
    }

    /// <summary>
    /// Liefert ein gültiges Zugriffstoken für die Verbindung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="renew">Erneuerungstoken auch bei noch gültigem Zugriffstoken einsetzen (z. B. nach einem Unauthorized)</param>
    /// <returns>Zugriffstoken (bei Fehler null) und Fehlertext</returns>
    public virtual async Task<(string Token, string Error)> GetAccessTokenAsync(BexioConnection connection, bool renew = false)
    {
        if (connection == null)
            return (null, "Es ist keine Verbindung zu Bexio angelegt.");

        //Personal Access Token wird unverändert verwendet
        if (connection.Mode == ConnectionMode.PersonalAccessToken)
            return string.IsNullOrWhiteSpace(connection.AccessToken) ? (null, "Es ist kein Bexio-Zugriffstoken konfiguriert.") : (connection.AccessToken.Trim(), null);

        if (!connection.HasAppCredentials)
            return (null, "Plugin zuerst über Administration » Konfiguration » Plugins mit App-Kennung und App-Geheimnis konfigurieren, bevor die App an Bexio angeschlossen wird.");

        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
            return (null, "Die App wurde noch nicht an Bexio angeschlossen; Anmeldevorgang starten.");

        var newestRefreshToken = GetNewestRefreshToken(connection, connection.RefreshToken);
        if (!string.IsNullOrEmpty(newestRefreshToken) && newestRefreshToken != connection.RefreshToken.Trim())
        {
            connection.RefreshToken = newestRefreshToken;

            await SaveRotatedRefreshTokenAsync(connection, newestRefreshToken);
        }

        //Zugriffstoken je App und Erneuerungstoken cachen (Schlüssel liegt im Speicher, nicht in der Datenbank)
        var cacheKey = GetAccessTokenKey(connection, connection.RefreshToken);

        if (!renew && AccessTokenCache.TryGetValue(cacheKey, out var cached) && cached.ValidUntil > DateTime.UtcNow)
            return (cached.Token, null);

        //Tokenabrufe prozessweit serialisieren, damit ein Erneuerungstoken nicht parallel eingelöst wird
        await TokenLock.WaitAsync();

        try
        {
            //ein parallel laufender Abruf hat eventuell einen neuen Token abgelegt
            connection.RefreshToken = GetNewestRefreshToken(connection, connection.RefreshToken);
            cacheKey = GetAccessTokenKey(connection, connection.RefreshToken);

            if (AccessTokenCache.TryGetValue(cacheKey, out var cachedToken) && cachedToken.ValidUntil > DateTime.UtcNow)
            {
                //ein soeben erneuertes Zugriffstoken auch bei erzwungener Erneuerung weiterverwenden
                if (!renew || cachedToken.GeneratedAt > DateTime.UtcNow.Subtract(BexioAccountingDefaults.RecentTokenWindow))
                    return (cachedToken.Token, null);
            }

            var (token, error, errorCode) = await RequestTokenAsync(connection.ClientId, connection.ClientSecret,
                new List<KeyValuePair<string, string>>
                {
                    new("grant_type", "refresh_token"),
                    new("refresh_token", connection.RefreshToken.Trim())
                });

            if (token == null)
            {
                return string.Equals(errorCode, "invalid_grant", StringComparison.InvariantCultureIgnoreCase)
                    ? (null, $"Der Bexio-Erneuerungstoken ist abgelaufen oder wurde widerrufen; schließen Sie die App im Administrationsbereich unter Konfiguration » Plugins » Bexio erneut an Bexio an. {error}")
                    : string.Equals(errorCode, "unauthorized_client", StringComparison.InvariantCultureIgnoreCase)
                        ? (null, $"Die App-Zugangsdaten gehören nicht zum gespeicherten Bexio-Erneuerungstoken; schließen Sie die App im Administrationsbereich unter Konfiguration » Plugins » Bexio erneut an Bexio an. {error}")
                        : (null, $"Zugriffstoken konnte nicht angefordert werden: {error}.");
            }

            var generatedAt = DateTime.UtcNow;
            var validUntil = generatedAt.Add(GetTokenLifetime(token));
            var currentRefreshToken = connection.RefreshToken.Trim();
            var newRefreshToken = string.IsNullOrWhiteSpace(token.RefreshToken) ? currentRefreshToken : token.RefreshToken.Trim();

            AccessTokenCache[GetAccessTokenKey(connection, newRefreshToken)] = (token.AccessToken, validUntil, generatedAt);

            if (newRefreshToken != currentRefreshToken)
            {
                AppliedRotations[GetRotationKey(connection, currentRefreshToken)] = newRefreshToken;
                AccessTokenCache.TryRemove(GetAccessTokenKey(connection, currentRefreshToken), out _);

                //rotierten Erneuerungstoken speichern
                connection.RefreshToken = newRefreshToken;
                await SaveRotatedRefreshTokenAsync(connection, newRefreshToken);
            }

            return (token.AccessToken, null);
        }
        finally
        {
            TokenLock.Release();
        }
    }

    /// <summary>
    /// Liefert die Gültigkeit eines Zugriffstokens mit Sicherheitsspanne (verhindert Ablauf von Zugriffstoken unterwegs)
    /// </summary>
    /// <param name="token">Tokenantwort</param>
    /// <returns>Gültigkeit</returns>
    protected static TimeSpan GetTokenLifetime(BexioTokenResponse token)
    {
        var seconds = token.ExpiresIn > 0 ? token.ExpiresIn : 300;
        var lifetime = TimeSpan.FromSeconds(seconds) - BexioAccountingDefaults.AccessTokenRenewalMargin;

        return lifetime < TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : lifetime;
    }

    /// <summary>
    /// Übernimmt ein von der Einrichtung beschafftes Zugriffstoken in den Cache
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="token">Tokenantwort</param>
    public static void RememberAccessToken(BexioConnection connection, BexioTokenResponse token)
    {
        if (connection == null || string.IsNullOrEmpty(token?.AccessToken))
            return;

        var generatedAt = DateTime.UtcNow;

        AccessTokenCache[GetAccessTokenKey(connection, connection.RefreshToken)] = (token.AccessToken, generatedAt.Add(GetTokenLifetime(token)), generatedAt);
    }

    /// <summary>
    /// Widerruft den Erneuerungstoken am Widerrufsendpunkt (keine Zugriffstoken; RFC 7009)
    /// </summary>
    /// <param name="clientId">App-Kennung</param>
    /// <param name="clientSecret">App-Geheimnis</param>
    /// <param name="refreshToken">Erneuerungstoken</param>
    /// <returns>Fehlertext bzw. null im Erfolgsfall</returns>
    public virtual async Task<string> RevokeRefreshTokenAsync(string clientId, string clientSecret, string refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Post, BexioAccountingDefaults.RevokeUrl)
        {
            Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("refresh_token", refreshToken.Trim()),
                new("token_type_hint", "refresh_token"),
                new("client_id", clientId?.Trim()),
                new("client_secret", clientSecret?.Trim())
            })
        };

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);

            return response.IsSuccessStatusCode
                ? null
                : ParseError((int)response.StatusCode, await response.Content.ReadAsStringAsync(timeout.Token)).Text;
        }
        catch (OperationCanceledException)
        {
            return "Der Bexio-Widerrufsendpunkt hat nicht innerhalb der Wartezeit geantwortet.";
        }
        catch (HttpRequestException exception)
        {
            return $"Verbindung zum Bexio-Widerrufsendpunkt fehlgeschlagen: {exception.Message}";
        }
    }

    #endregion

    #endregion

    #region Requests

    /// <summary>
    /// Sendet eine Anfrage an die Bexio API und deserialisiert die JSON-Antwort in eine .NET-Klasse
    /// </summary>
    /// <typeparam name="TResult">Nutzdatentyp</typeparam>
    /// <param name="connection">Verbindung</param>
    /// <param name="method">HTTP-Methode</param>
    /// <param name="path">Pfad (beginnt mit /)</param>
    /// <param name="query">Abfrageparameter</param>
    /// <param name="body">zu sendendes Objekt (wird in JSON umgewandelt)</param>
    /// <param name="logBody">Nutzdaten ins Protokoll aufnehmen</param>
    /// <returns>Ergebnis</returns>
    public virtual async Task<BexioResponse<TResult>> SendAsync<TResult>(BexioConnection connection, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> query = null, object body = null, bool logBody = true)
    {
        var url = BexioAccountingDefaults.ApiUrl + path + BuildQuery(query);
        var json = body != null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;
        var canRepeat = method == HttpMethod.Get || method == HttpMethod.Delete;
        //bei Unauthorized einmal mit frisch beschafftem Zugriffstoken erneut anfragen
        var tokenRenewed = false;
        var attempt = 1;

        while (true)
        {
            var result = new BexioResponse<TResult> { Method = method.Method, Url = url, RequestBody = json };

            //kein Zugriffstoken erreichbar: Zugriffsfehler ohne Wiederholung melden
            if (connection == null || !connection.CanAuthorize)
            {
                result.Error = connection?.Mode == ConnectionMode.OAuth
                    ? "Die App wurde keinem Bexio-Store zugewiesen. Melden Sie sich in der Konfiguration mit der Store-Adresse aus Bexio an."
                    : "Es ist keine gültige Bexio-Verbindung konfiguriert.";

                result.IsAuthorizationError = true;

                return result;
            }

            //im OAuth-Modus wird das Zugriffstoken bei Bedarf am Bexio-Tokenendpunkt beschafft; im PAT-Modus von der Verbindung gelesen
            var (token, error) = await GetAccessTokenAsync(connection, renew: tokenRenewed);
            if (string.IsNullOrEmpty(token))
            {
                result.Error = error;
                result.IsAuthorizationError = true;

                return result;
            }

            //Mindestabstand zwischen Anfragen je Rate-Limit-Schlüssel einhalten
            await WaitForSlotAsync(connection.RateLimitKey);

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson));
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("de-CH"));

            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, MimeTypes.ApplicationJson);

            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(BexioAccountingDefaults.RequestTimeoutSeconds));
            HttpResponseMessage response = null;

            var retry = false;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);

                #region Antwort verarbeiten

                //Antwort vollständig lesen (unterliegt ebenfalls der Zeitüberschreitung)
                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);

                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;

                ApplyRateLimitHeaders(result, response, connection.RateLimitKey);

                //Zugriffstoken am Erneuerungstoken erneuern und die Anfrage einmal wiederholen
                if (response.StatusCode == HttpStatusCode.Unauthorized && connection.Mode == ConnectionMode.OAuth && !tokenRenewed)
                {
                    tokenRenewed = true;

                    await LogMessageAsync($"Bexio-API-Anfrage {method.Method} {url} -> 401 Unauthorized, Zugriffstoken {Mask(token)} wird über den Erneuerungstoken erneuert");

                    response.Dispose();

                    attempt++;
                    continue;
                }

                if (result.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                        }
                        catch (Exception exception)
                        {
                            //die Anfrage wurde verarbeitet, die Antwort ist aber unlesbar; Änderungen nicht wiederholen
                            result.IsSuccess = false;

                            result.IsUncertain = !canRepeat;
                            result.Error = $"Die Antwort von Bexio konnte nicht ausgewertet werden: {exception.Message}";
                        }
                    }
                }
                else
                {
                    retry = ApplyError(result, response, canRepeat, connection, path);
                }
                #endregion
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                result.Error = "Zeitüberschreitung nach 60 s: Die Bexio-API hat nicht innerhalb der Wartezeit geantwortet.";
                result.IsTimeout = true;

                //bei GET/DELETE ist die erneute Durchführung sicher, bei POST oder PUT ist der Ausgang unbekannt
                result.IsUncertain = !canRepeat;
                retry = canRepeat;
            }
            catch (HttpRequestException exception)
            {
                stopwatch.Stop();
                result.Error = $"Verbindung zu Bexio fehlgeschlagen: {exception.Message}";

                //Verbindungs- und Namensauflösungsfehler: die Anfrage hat Bexio nicht erreicht und darf wiederholt werden
                retry = canRepeat || exception.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError;
                result.IsUncertain = !canRepeat && !retry;
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            await LogRequestAsync(result, attempt, token, logBody);

            //Wartezeit vor dem nächsten Versuch berechnen
            var delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
            if (result.StatusCode == (int)HttpStatusCode.TooManyRequests)
                DelaySlots(connection.RateLimitKey, delay);

            response?.Dispose();

            if (!retry || attempt >= BexioAccountingDefaults.MaxAttemptsPerRequest || delay > BexioAccountingDefaults.MaxRetryDelay)
            {
                if (result.StatusCode == (int)HttpStatusCode.TooManyRequests)
                {
                    result.IsRateLimited = true;
                    result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                    result.Error = $"{result.Error} Nächste Anfrage erst ab {result.RetryAtUtc:g} (UTC) zulässig.";
                }

                return result;
            }

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);

            attempt++;
        }
    }

    /// <summary>
    /// Ruft alle Seiten einer vollständigen Abfrage ab
    /// </summary>
    /// <typeparam name="TItem">Datentyp der Einträge</typeparam>
    /// <param name="connection">Verbindung</param>
    /// <param name="path">Pfad</param>
    /// <param name="query">Abfrageparameter</param>
    /// <returns>Ergebnis</returns>
    public virtual async Task<BexioResponse<List<TItem>>> GetAllPagesAsync<TItem>(BexioConnection connection, string path, IEnumerable<KeyValuePair<string, string>> query = null)
    {
        var items = new List<TItem>();
        BexioResponse<List<TItem>> last = null;

        //höchstens 20 Seiten zu je 500 Einträgen abrufen
        for (var page = 0; page < BexioAccountingDefaults.MaxListPages; page++)
        {
            var pageQuery = (query ?? Array.Empty<KeyValuePair<string, string>>())
                .Where(parameter => parameter.Key != "page_size" && parameter.Key != "page")
                .ToList();
            pageQuery.Add(new KeyValuePair<string, string>("page_size", BexioAccountingDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture)));
            pageQuery.Add(new KeyValuePair<string, string>("page", page.ToString(CultureInfo.InvariantCulture)));

            last = await SendAsync<List<TItem>>(connection, HttpMethod.Get, path, pageQuery);

            //im Fehlerfall die Fehlerantwort zurückgeben
            if (!last.IsSuccess)
                return last;

            var batch = last.Data ?? new List<TItem>();
            items.AddRange(batch.Where(item => item != null));

            //unvollständige Seite: keine weiteren Daten vorhanden
            if (batch.Count < BexioAccountingDefaults.ListPageSize)
                break;
        }

        return last.Convert(items);
    }

    /// <summary>
    /// Führt eine Suche am Suchendpunkt aus, der mehrere Werte zurückgibt
    /// </summary>
    /// <typeparam name="TItem">Datentyp der Einträge</typeparam>
    /// <param name="connection">Verbindung</param>
    /// <param name="path">Pfad</param>
    /// <param name="criteria">Suchkriterien</param>
    /// <param name="limit">maximale Anzahl Treffer</param>
    /// <param name="offset">Versatz</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<TItem>>> SearchAsync<TItem>(BexioConnection connection, string path, IList<BexioSearchCriterion> criteria, int limit, int offset = 0)
    {
        return SendAsync<List<TItem>>(connection, HttpMethod.Post, path + "/search",
            new List<KeyValuePair<string, string>>
            {
                new("limit", limit.ToString(CultureInfo.InvariantCulture)),
                new("offset", offset.ToString(CultureInfo.InvariantCulture))
            }, criteria, logBody: true);
    }

    #region Kontaktdaten

    /// <summary>
    /// Liefert den Besitzer des Zugriffstokens
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioUser>> GetCurrentUserAsync(BexioConnection connection)
    {
        return SendAsync<BexioUser>(connection, HttpMethod.Get, "/3.0/2026" + "/me", null, null, logBody: true);
    }

    /// <summary>
    /// Liefert die verfügbaren Firmendaten
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioCompanyProfile>>> GetCompanyProfilesAsync(BexioConnection connection)
    {
        return SendAsync<List<BexioCompanyProfile>>(connection, HttpMethod.Get, "/3.0/2026" + "/company_profile", null, null, logBody: true);
    }

    /// <summary>
    /// Liefert die Steuersätze
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="date">Gültigkeitsdatum (optional)</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioTax>>> GetSalesTaxesAsync(BexioConnection connection, DateTime? date = null)
    {
        var query = new List<KeyValuePair<string, string>>
        {
            new("kennung", "kt-s"),
            new("scope", "1")
        };

        if (date.HasValue)
            query.Add(new KeyValuePair<string, string>("validity_date", FormatDate(date.Value)));

        return GetAllPagesAsync<BexioTax>(connection, BexioEndpoints.Taxes, query);
    }

    /// <summary>
    /// Liefert die möglichen Währungen
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioCurrency>>> GetCurrenciesAsync(BexioConnection connection)
    {
        return SendAsync<List<BexioCurrency>>(connection, HttpMethod.Get, "/3.0/2026" + "/currencies", null, null, logBody: true);
    }

    /// <summary>
    /// Liefert die Bankverbindungen
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioBankAccount>>> GetBankAccountsAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioBankAccount>(connection, BexioEndpoints.BankAccounts);
    }

    /// <summary>
    /// Liefert den für die Fibu zur Verfügung stehenden Kontenplan
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioAccount>>> GetAccountsAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioAccount>(connection, BexioEndpoints.Accounts);
    }

    /// <summary>
    /// Liefert die Einheiten
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioIdName>>> GetUnitsAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioIdName>(connection, BexioEndpoints.Units);
    }

    /// <summary>
    /// Liefert die Zahlungsarten
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioIdName>>> GetPaymentTypesAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioIdName>(connection, BexioEndpoints.PaymentTypes);
    }

    /// <summary>
    /// Liefert die Sprachen
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioLanguage>>> GetLanguagesAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioLanguage>(connection, BexioEndpoints.Languages);
    }

    /// <summary>
    /// Liefert die möglichen Länder
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioCountry>>> GetCountriesAsync(BexioConnection connection)
    {
        return GetAllPagesAsync<BexioCountry>(connection, BexioEndpoints.Countries);
    }

    #endregion

    #region Contact

    /// <summary>
    /// Sucht nach Kontakten mit einer angegebenen E-Mail-Adresse
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="email">E-Mail-Adresse</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioContact>>> FindContactsByEmailAsync(BexioConnection connection, string email)
    {
        var criteria = new List<BexioSearchCriterion>
        {
            //exakte Übereinstimmung der E-Mail-Adresse
            new() { Field = "mail", Value = email?.Trim(), Criteria = "=" }
        };

        return SearchAsync<BexioContact>(connection, BexioEndpoints.Contacts, criteria, 100, 0);
    }

    /// <summary>
    /// Liefert einen Kontakt
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="contactId">Kennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioContact>> GetContactAsync(BexioConnection connection, int contactId)
    {
        return SendAsync<BexioContact>(connection, HttpMethod.Get, "/3.0/2026" + $"/contact/{contactId.ToString(CultureInfo.InvariantCulture)}", null, null, logBody: true);
    }

    /// <summary>
    /// Legt einen Kontakt an
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="contact">Kontakt</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioContact>> CreateContactAsync(BexioConnection connection, BexioContact contact)
    {
        return SendAsync<BexioContact>(connection, HttpMethod.Post, BexioEndpoints.Contacts, null, contact, logBody: true);
    }

    #endregion

    #region Article

    /// <summary>
    /// Sucht nach Artikeln mit einer angegebenen Artikelnummer
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="articleNumber">Artikelnummer</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioArticle>>> FindArticlesAsync(BexioConnection connection, string articleNumber)
    {
        var criteria = new List<BexioSearchCriterion>
        {
            //exakte Übereinstimmung der Artikelnummer
            new() { Field = "intern_code", Value = articleNumber?.Trim(), Criteria = "=" }
        };

        return SearchAsync<BexioArticle>(connection, BexioEndpoints.Articles, criteria, 25, 0);
    }

    /// <summary>
    /// Legt einen Artikel an
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="article">Artikel</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioArticle>> CreateArticleAsync(BexioConnection connection, BexioArticle article)
    {
        return SendAsync<BexioArticle>(connection, HttpMethod.Post, BexioEndpoints.Articles, null, article, logBody: true);
    }

    /// <summary>
    /// Liefert den Artikel mit der Artikelnummer oder legt ihn an
    /// </summary>
    /// <param name="text">Bezeichnung</param>
    /// <param name="sku">Artikelnummer</param>
    /// <param name="connection">Verbindung</param>
    /// <returns>Ergebnis</returns>
    public virtual async Task<BexioResponse<BexioArticle>> EnsureArticleAsync(string text, string sku, BexioConnection connection)
    {
        var found = await FindArticlesAsync(connection, sku);
        if (!found.IsSuccess)
            return found.Convert<BexioArticle>(null);

        var existing = found.Data?.FirstOrDefault(article => string.Equals(article.InternCode, sku?.Trim(), StringComparison.InvariantCultureIgnoreCase));

        return existing != null
            ? found.Convert(existing)
            : await CreateArticleAsync(connection, new BexioArticle { ArticleTypeId = BexioAccountingDefaults.ArticleTypeGoods, InternCode = sku?.Trim(), InternName = text });
    }

    /// <summary>
    /// Liefert den Eintrag mit der Kennung aus einer bereits geladenen Liste
    /// </summary>
    /// <typeparam name="T">Datentyp der Einträge</typeparam>
    /// <param name="items">Liste</param>
    /// <param name="idSelector">Kennung eines Eintrags</param>
    /// <param name="id">gesuchte Kennung</param>
    /// <returns>Eintrag oder null</returns>
    public virtual T GetCached<T>(IList<T> items, Func<T, int> idSelector, int id)
    {
        return items == null ? default : items.FirstOrDefault(item => idSelector(item) == id);
    }

    #endregion

    #region Invoice

    /// <summary>
    /// Legt eine Rechnung (Entwurf) an
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoice">Rechnung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioInvoice>> CreateInvoiceAsync(BexioConnection connection, BexioInvoice invoice)
    {
        return SendAsync<BexioInvoice>(connection, HttpMethod.Post, BexioEndpoints.Invoices, null, invoice, logBody: true);
    }

    /// <summary>
    /// Liefert eine Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Kennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioInvoice>> GetInvoiceAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<BexioInvoice>(connection, HttpMethod.Get, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}", null, null, logBody: true);
    }

    /// <summary>
    /// Sucht nach Rechnungen
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="criteria">Suchkriterien</param>
    /// <param name="limit">maximale Anzahl Treffer</param>
    /// <param name="offset">Versatz</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioInvoice>>> SearchInvoicesAsync(BexioConnection connection, IList<BexioSearchCriterion> criteria, int limit, int offset)
    {
        return SearchAsync<BexioInvoice>(connection, BexioEndpoints.Invoices, criteria, limit, offset);
    }

    /// <summary>
    /// Liefert die Steuersätze der Positionen und den Gesamtbetrag einer Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual async Task<BexioResponse<BexioInvoiceAnalysis>> GetInvoiceAnalysisAsync(BexioConnection connection, int invoiceId)
    {
        var invoice = await GetInvoiceAsync(connection, invoiceId);

        return invoice.Convert(invoice.Data == null ? null : new BexioInvoiceAnalysis
        {
            Items = (invoice.Data.Positions ?? new List<BexioPosition>()).Select(position => new BexioInvoiceAnalysisItem { Tax = position.TaxId is int taxId ? new BexioTax { Id = taxId } : null }).ToList(),
            Total = invoice.Data.Total.GetValueOrDefault()
        });
    }

    /// <summary>
    /// Fügt einer Rechnung eine benutzerdefinierte Position an
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <param name="position">Position</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioPosition>> AddCustomPositionAsync(BexioConnection connection, int invoiceId, BexioPosition position)
    {
        return SendAsync<BexioPosition>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.CustomPositions}", null, position, logBody: true);
    }

    #region Ausstellung

    /// <summary>
    /// Stellt eine Rechnung aus
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioActionResult>> IssueInvoiceAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<BexioActionResult>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.IssueInvoice}", null, null, logBody: true);
    }

    /// <summary>
    /// Storniert eine ausgestellte Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioActionResult>> CancelInvoiceAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<BexioActionResult>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.CancelInvoice}", null, null, logBody: true);
    }

    /// <summary>
    /// Löscht eine Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioActionResult>> DeleteInvoiceAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<BexioActionResult>(connection, HttpMethod.Delete, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}", null, null, logBody: true);
    }

    #endregion

    #region Status

    /// <summary>
    /// Setzt den Status einer Rechnung auf versendet
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioActionResult>> MarkInvoiceAsSentAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<BexioActionResult>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.MarkSent}", null, null, logBody: true);
    }

    /// <summary>
    /// Versendet eine Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <param name="request">Sendeanfrage</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioActionResult>> SendInvoiceAsync(BexioConnection connection, int invoiceId, BexioSendRequest request)
    {
        return SendAsync<BexioActionResult>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.SendInvoice}", null, request, logBody: true);
    }

    #endregion

    #region PDF und Zahlungen

    /// <summary>
    /// Liefert das PDF einer Rechnung (Base64-Inhalt)
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual async Task<BexioResponse<BexioPdf>> GetInvoicePdfAsync(BexioConnection connection, int invoiceId)
    {
        var result = await SendAsync<BexioPdf>(connection, HttpMethod.Get, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/pdf", null, null, logBody: false);

        if (result.IsSuccess && !string.IsNullOrEmpty(result.Body))
            result.Body = $"PDF {result.Data?.Name} ({result.Data?.Mime}, {result.Data?.Content?.Length ?? 0} Zeichen Base64) beschafft";

        return result;
    }

    /// <summary>
    /// Listet die verbuchten Zahlungen einer Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<List<BexioPayment>>> GetInvoicePaymentsAsync(BexioConnection connection, int invoiceId)
    {
        return SendAsync<List<BexioPayment>>(connection, HttpMethod.Get, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.Payments}", null, null, logBody: true);
    }

    /// <summary>
    /// Verbucht eine Zahlung auf einer Rechnung
    /// </summary>
    /// <param name="connection">Verbindung</param>
    /// <param name="invoiceId">Rechnungskennung</param>
    /// <param name="payment">Zahlung</param>
    /// <returns>Ergebnis</returns>
    public virtual Task<BexioResponse<BexioPayment>> CreateInvoicePaymentAsync(BexioConnection connection, int invoiceId, BexioPayment payment)
    {
        return SendAsync<BexioPayment>(connection, HttpMethod.Post, $"{BexioEndpoints.Invoices}/{invoiceId.ToString(CultureInfo.InvariantCulture)}/{BexioEndpoints.Payments}", null, payment, logBody: true);
    }

    #endregion

    #endregion

    #endregion

    #region Nested classes

    /// <summary>
    /// Zeitschlitz-Reservierung je Rate-Limit-Schlüssel
    /// </summary>
    private class RateLimitSlot
    {
        #region Properties

        /// <summary>
        /// Synchronisationsobjekt
        /// </summary>
        public readonly object SyncRoot = new();

        /// <summary>
        /// Frühestmöglicher Beginn der nächsten Anfrage
        /// </summary>
        public DateTime NextStart = DateTime.MinValue;

        #endregion
    }

    #endregion
}

/*
 * Holds the fixed configuration of a nopCommerce plugin that exports orders to bexio: API and
 * OAuth endpoints, request and retry limits, field length caps, numeric codes, keys for stored
 * state, message texts and Swiss VAT rates. Most members are compile-time constants. The URL and
 * time-span members are properties that are evaluated on each access, so the two
 * environment-variable overrides are read again every time. A few small static methods translate
 * tax types between the plugin's codes and bexio's, compute a rounding tolerance and build
 * back-office links, and they depend only on values declared here.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.BexioAccounting;

public static class BexioAccountingDefaults
{
    /// <summary>
    /// The nopCommerce schedule task type that runs the background export.
    /// </summary>
    public const string TaskType = "MelveVo.Plugin.Misc.BexioAccounting.BexioAccountingTask";

    public const string TaskName = "bexio Accounting (export orders)";

    #region API / OAuth

    /// <summary>
    /// Base URL of the bexio API.
    /// </summary>
    public const string ApiBaseUrl = "https://api.bexio.com/";

    public const string ApiHost = "api.bexio.com";

    /// <summary>
    /// Reads the BEXIO_API_URL environment variable on every access and falls back when it is
    /// unset; unlike ApiBaseUrl, the fallback has no trailing slash.
    /// </summary>
    public static string ApiUrl => Environment.GetEnvironmentVariable("BEXIO_API_URL") ?? "https://api.bexio.com";

    /// <summary>
    /// Uses the same override pattern through BEXIO_AUTH_URL. The three endpoint properties below
    /// append a path that starts with a slash, so an override ending in a slash would produce a
    /// double slash.
    /// </summary>
    public static string AuthUrl => Environment.GetEnvironmentVariable("BEXIO_AUTH_URL") ?? "https://auth.bexio.com";

    public static string AuthorizeUrl => AuthUrl + "/realms/bexio/protocol/openid-connect/auth";

    public static string TokenUrl => AuthUrl + "/realms/bexio/protocol/openid-connect/token";

    public static string RevokeUrl => AuthUrl + "/realms/bexio/protocol/openid-connect/revoke";

    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Custom numeric format that keeps at most six decimals and drops trailing zeros; for example,
    /// 12.50 formats as 12.5 and 3.000 as 3.
    /// </summary>
    public const string AmountFormat = "0.######";

    /// <summary>
    /// HTTP header names are case-insensitive, so these lowercase names match any casing the server
    /// sends when looked up through a standard header collection.
    /// </summary>
    public const string RateLimitLimitHeader = "ratelimit-limit";

    public const string RateLimitRemainingHeader = "ratelimit-remaining";

    public const string RateLimitResetHeader = "ratelimit-reset";

    /// <summary>
    /// Space-separated OAuth scopes joined at compile time; the trailing space inside the first
    /// literal is needed, otherwise offline_access and contact_edit would merge into one unknown
    /// scope.
    /// </summary>
    public const string Scope =
        "openid profile email company_profile offline_access " +
        "contact_edit article_edit kb_invoice_edit bank_account_show accounting";

    public const string PatPageUrl = "https://developer.bexio.com/pat";

    public const string UserAgent = "MelveVo-nopCommerce-BexioAccounting/1.00";

    public const int RequestTimeoutSeconds = 60;

    public const int MaxAttemptsPerRequest = 3;

    public const int RateLimitRemainingThreshold = 2;

    /// <summary>
    /// These are properties rather than constants because TimeSpan cannot be const, and each access
    /// builds a new value.
    /// </summary>
    public static System.TimeSpan MinRequestInterval => System.TimeSpan.FromMilliseconds(100);

    public static System.TimeSpan MaxRetryDelay => System.TimeSpan.FromSeconds(65);

    public static System.TimeSpan AccessTokenRenewalMargin => System.TimeSpan.FromSeconds(60);

    public static System.TimeSpan RecentTokenWindow => System.TimeSpan.FromMinutes(2);

    public const int TokenLifetimeDays = 60;

    public const int TokenWarningDays = 10;

    public static System.TimeSpan OAuthStateLifetime => System.TimeSpan.FromMinutes(30);

    #endregion

    #region bexio constants

    public const string DefaultCurrency = "CHF";

    public const string TimeZoneId = "Europe/Zurich";

    public const int MaxPositionTextLength = 255;

    public const int MaxTitleLength = 255;

    public const int MaxTextLength = 2000;

    public const int MaxReferenceLength = 255;

    public const int MaxNumberLength = 50;

    public const int MaxPositions = 300;

    public const int ListPageSize = 500;

    public const int MaxListPages = 20;

    #region Document status / tax type / contact / article / account numeric codes

    /// <summary>
    /// Plain int codes; StatusDeleted is negative, so it cannot collide with any of the positive
    /// codes listed here.
    /// </summary>
    public const int StatusDraft = 7;
    public const int StatusPending = 8;
    public const int StatusPaid = 9;
    public const int StatusPartial = 16;
    public const int StatusCancelled = 19;
    public const int StatusUnpaid = 31;
    public const int StatusDeleted = -1;

    /// <summary>
    /// The plugin's own tax-type ids. The bexio pair below has no value for prices that exclude
    /// tax; that case is expressed through the net flag returned by ToBexioMwstType.
    /// </summary>
    public const int MwstTypeIncluding = 0;
    public const int MwstTypeExcluding = 1;
    public const int MwstTypeExempt = 2;

    public const int BexioMwstTypeTaxed = 0;
    public const int BexioMwstTypeExempt = 2;

    public const int ContactTypeCompany = 1;
    public const int ContactTypePerson = 2;

    public const int ArticleTypeGoods = 1;
    public const int ArticleTypeService = 2;

    public const int AccountTypeEarning = 1;

    #endregion

    #region Mapping / pipeline

    public const string BankAccountPrefix = "bank:";

    public const string PaymentServicePrefix = "service:";

    public const string NetworkLinkPlaceholder = "[Network Link]";

    public const string InvoiceReferencePrefix = "ZENDATRA-nop:";

    public const string RefundReferencePrefix = "nop-refund:";

    public const int UploadRecoveryDays = 30;

    public const int ScanPageSize = 200;

    public const int QueueBatchSize = 50;

    public const int StatusCheckBatchSize = 50;

    public const int CreditStatusCheckBatchSize = 25;

    public const int MaxIdLength = 100;

    public const int MaxNetworkLinkLength = 500;

    public const int MaxLoggedDetailsLength = 100000;

    public const string OrderNotePrefix = "bexio.";

    public const int ListCacheMinutes = 60;

    public const int MarkPaidRetryDays = 7;

    public const int MarkPaidRetryBatchSize = 20;

    public const int MaxLookupPages = 10;

    public const int MaxLookupCandidates = 30;

    public const int LookupPageSize = 100;

    #endregion

    #region Payment processing / status / uploads

    /// <summary>
    /// Nine escalating delays, from five minutes up to one day. The property returns the same array
    /// instance on every access.
    /// </summary>
    public static System.TimeSpan[] RetryDelays { get; } =
    {
        System.TimeSpan.FromMinutes(5),
        System.TimeSpan.FromMinutes(15),
        System.TimeSpan.FromMinutes(30),
        System.TimeSpan.FromHours(1),
        System.TimeSpan.FromHours(2),
        System.TimeSpan.FromHours(4),
        System.TimeSpan.FromHours(8),
        System.TimeSpan.FromHours(12),
        System.TimeSpan.FromHours(24)
    };

    #endregion

    #region Notification / logging / security / setup defaults

    public const string InvoiceEmailTemplateName = "MelveVo.BexioAccounting.InvoiceCustomerNotification";

    public const string DocumentsFolder = "~/App_Data/MelveVo.BexioAccounting/";

    public const int DocumentFilesRetentionDays = 30;

    #endregion

    #region Admin pages (generic attributes)

    /// <summary>
    /// Each key repeats the text of AdminPageAttributePrefix literally instead of building on that
    /// constant, so changing the prefix leaves these keys unchanged.
    /// </summary>
    public const string HideOrderBlockAttribute = "ZENDATRABexioAccountingPage.HideOrderBlock";

    public const string HideSyncSearchBlockAttribute = "ZENDATRABexioAccountingPage.HideSyncSearchBlock";

    public const string HideLogSearchBlockAttribute = "ZENDATRABexioAccountingPage.HideLogSearchBlock";

    public const string OAuthStateAttribute = "ZENDATRABexioAccountingPage.OAuthState";

    public const string ManualSyncEnabledAttribute = "ZENDATRABexioAccountingPage.ManualSyncEnabled";

    public const string AdminPageAttributePrefix = "ZENDATRABexioAccountingPage";

    #endregion

    public const string PaymentAccountSettingPrefix = "BexioAccountingSettings.PaymentAccount.";

    public const string RefreshTokenStateName = "BexioAccountingSettings.RefreshToken";

    public const string PaymentMethodPromptResourcePrefix = "Plugins.MelveVo.BexioAccounting.PaymentService.";

    public const string PaymentFailurePrefix = "Payment: ";

    public const string PaymentLogMessagePrefix = "Payment for order ";

    public static class Settings
    {
        public const string PaymentMethodFormPrefix = "PaymentAccount_";
    }

    /// <summary>Message tokens of the invoice notification</summary>
    public static class Tokens
    {
        public const string InvoiceNumber = "Bexio.InvoiceNumber";

        public const string InvoiceTotal = "Bexio.InvoiceTotal";

        public const string NetworkLink = "Bexio.NetworkLink";
    }

    public static class Localize
    {
        public const string GetRecordNotFound = "The refund record was not found.";

        public const string GetAlreadyUploaded = "The refund has already been created in Bexio.";

        public const string GetPluginNotConfigured = "The Bexio plugin is disabled or not configured.";

        public const string GetUploadInProgress = "Another Bexio upload for this store is still running - try again shortly.";

        public const string GetRefundNotSent = "The refund could not be sent to Bexio.";

        /// <summary>
        /// Starts with a space so that it reads as a continuation when appended to another message.
        /// </summary>
        public const string GetNoContact = " No Bexio contact or reference is known for the earlier unconfirmed upload, so it cannot be matched.";

        /// <summary>
        /// Opening half of a message that ends with OrderUploadFailedDue; the order identifier goes
        /// between them, inside the quote characters the two strings open and close.
        /// </summary>
        public const string OrderUploadFailed = "Writing the invoice for order '";

        public const string OrderUploadFailedDue = "' in Bexio was not confirmed; confirm that nothing was created there and only then try uploading again. ";
    }

    public const int MaxStateNameLength = 200;

    public const string AppBaseUrl = "https://office.bexio.com";

    #endregion

    #region bexio value mapping (MwSt / rounding)

    /// <summary>
    /// Maps the plugin's tax-type id to bexio's pair. Excluding gives (taxed, net), Exempt gives
    /// (exempt, net), and Including or any unrecognised id gives (taxed, gross). For example, 1
    /// becomes (0, true) and 5 becomes (0, false).
    /// </summary>
    public static (int MwstType, bool MwstIsNet) ToBexioMwstType(int mwstTypeId)
    {
        if (mwstTypeId == MwstTypeExcluding)
            return (BexioMwstTypeTaxed, true);

        if (mwstTypeId == MwstTypeExempt)
            return (BexioMwstTypeExempt, true);

        return (BexioMwstTypeTaxed, false);
    }

    /// <summary>
    /// Reverses ToBexioMwstType. Any bexio type other than taxed maps to Exempt. A taxed type maps
    /// to Excluding only when the net flag is true, and a null flag counts as false, so (0, null)
    /// gives Including. Round trips: Exempt → (2, true) → Exempt and Including → (0, false) →
    /// Including.
    /// </summary>
    public static int FromBexioMwstType(int mwstType, bool? mwstIsNet)
    {
        if (mwstType != BexioMwstTypeTaxed)
            return MwstTypeExempt;

        return mwstIsNet.GetValueOrDefault() ? MwstTypeExcluding : MwstTypeIncluding;
    }

    /// <summary>
    /// Holds both a two-letter code and a German country name.
    /// </summary>
    public static IReadOnlyList<string> DomesticCountries { get; } = new[] { "CH", "Schweiz" };

    /// <summary>Swiss VAT (Mehrwertsteuer) rates.</summary>
    public static readonly decimal StandardRate = 8.1m;

    public static readonly decimal ReducedRate = 2.6m;

    /// <summary>
    /// The rates are static readonly fields, not constants, so the SwissRates initializer reads
    /// them during type initialization. Static initializers run in declaration order, so these
    /// fields must stay above SwissRates; otherwise it would capture zeros.
    /// </summary>
    public static readonly decimal SpecialRate = 3.8m;

    /// <summary>The fixed list of Swiss VAT (Mehrwertsteuer) rates, current and former.</summary>
    public static IReadOnlyList<decimal> SwissRates { get; } = new[]
    {
        StandardRate, ReducedRate, SpecialRate, 0m,
        7.7m, 2.5m, 3.7m
    };

    public static readonly decimal MaxAdjustment = 1.00m;

    /// <summary>
    /// Through GetRoundingTolerance, this factor gives a tolerance of 0.05 / 2 = 0.025.
    /// </summary>
    public static readonly decimal DefaultRoundFactor = 0.05m;

    /// <summary>
    /// Fixed pairs of an id and a display label, with ids starting at 1.
    /// </summary>
    public static IReadOnlyList<(int Id, string Label)> PaymentServices { get; } = new[]
    {
        (1, "Nighty-nine"),
        (2, "Skrill"),
        (3, "Rapyd")
    };

    public static System.TimeSpan ManualRunWait => System.TimeSpan.FromSeconds(60);

    /// <summary>
    /// Half the rounding step, or zero when the step is 0.01 or less, including zero and negative
    /// input. For example, 0.05 gives 0.025 and 0.01 gives 0.
    /// </summary>
    public static decimal GetRoundingTolerance(decimal roundFactor)
        => roundFactor <= 0.01m ? 0m : roundFactor / 2;

    #endregion

    /// <summary>
    /// Returns null instead of a link for an id of zero or below; GetContactUrl follows the same
    /// rule.
    /// </summary>
    public static string GetInvoiceUrl(int invoiceId)
        => invoiceId > 0 ? $"{AppBaseUrl}/kb_invoice/show?id={invoiceId}" : null;

    public static string GetContactUrl(int contactId)
        => contactId > 0 ? $"{AppBaseUrl}/kb_contact/show?id={contactId}" : null;
}

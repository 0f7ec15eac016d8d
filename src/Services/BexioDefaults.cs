namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Names the service reads under other names; each is one value of <see cref="BexioAccountingDefaults"/>
/// </summary>
public static class BexioDefaults
{
    public const string RefreshTokenStateKey = BexioAccountingDefaults.RefreshTokenStateName;

    /// <summary>The OAuth redirect: the admin action BexioAccountingSettings/CallbackAuth, relative to the store URL</summary>
    public const string OAuthCallbackPath = "Admin/BexioAccountingSettings/CallbackAuth";
}

public static class BexioStateKeys
{
    public const string RefreshToken = BexioAccountingDefaults.RefreshTokenStateName;
}

public static class BexioApiDefaults
{
    public const string PdfExtension = ".pdf";

    public const string DocumentFileFolder = BexioAccountingDefaults.DocumentsFolder;
}

/// <summary>
/// Texts the service reads with a built-in fallback; none are overridden here, so the fallback applies
/// </summary>
public static class BexioPlugin
{
    public static IReadOnlyDictionary<string, string> Resources { get; } = new Dictionary<string, string>();
}

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Paths of the plug-in's own admin actions
/// </summary>
public static class BexioDefaults
{
    /// <summary>The OAuth redirect: the admin action BexioAccountingSettings/CallbackAuth, relative to the store URL</summary>
    public const string OAuthCallbackPath = "Admin/BexioAccountingSettings/CallbackAuth";
}

public static class BexioApiDefaults
{
    public const string PdfExtension = ".pdf";
}

/// <summary>
/// Texts the service reads with a built-in fallback; none are overridden here, so the fallback applies
/// </summary>
public static class BexioPlugin
{
    public static IReadOnlyDictionary<string, string> Resources { get; } = new Dictionary<string, string>();
}

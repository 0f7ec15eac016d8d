using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.BexioAccounting;

/// <summary>
/// Permissions of the plug-in: its admin pages ask for the settings permission, so the menu does too.
/// </summary>
public static class BexioAccountingPermissionProvider
{
    public const string ManageBexioAccounting = StandardPermission.Configuration.MANAGE_SETTINGS;
}

namespace MelveVo.Plugin.Misc.BexioAccounting.Logger;

/// <summary>
/// Names a Bexio contact in log texts
/// </summary>
public static class ZENDATRALogTextNameResolver
{
    public static string ResolveName(int contactId, bool created) =>
        $"Bexio contact {contactId} {(created ? "created" : "reused")}";
}

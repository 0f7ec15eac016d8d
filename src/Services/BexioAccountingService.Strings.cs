namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService
{
    /// <summary>Stand-in for the obfuscator's string lookup: it decodes nothing and returns its argument.</summary>
    private static string getString(string s) => s;
}

// Stand-in for the obfuscator's string table: it decodes nothing. a(s, n) returns its first argument unchanged.
#pragma warning disable CS8981
internal static class c
{
    public static string a(string s, int n) => s;
}

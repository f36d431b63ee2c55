// Stand-in for the plugin's hidden-string table behind l.a("", N) in WixRestClient.cs: it decodes nothing and
// returns its first argument (the empty string). The real strings cannot be had here (see shared/DESIGN.md).
internal static class l
{
    internal static string a(string value, int index) => value;
}

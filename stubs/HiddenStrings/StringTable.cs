// Stand-in for the plugin's hidden-string table behind StringTable.Get("", N) in OrderMigrator.ItemsAndAddresses.cs: it decodes
// nothing and returns its first argument (the empty string). The real strings cannot be had here (see shared/DESIGN.md).
internal static class StringTable
{
    internal static string Get(string value, int index) => value;
}

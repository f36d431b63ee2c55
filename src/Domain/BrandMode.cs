namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How Wix brands are stored.
/// </summary>
public enum BrandMode
{
    /// <summary>
    /// Zero is the default for an unset option, so brands are ignored unless another mode is
    /// chosen.
    /// </summary>
    Ignore = 0,

    /// <summary>
    /// nop Manufacturer first to preserve storefront URL /brand/{slug}.
    /// </summary>
    Manufacturer = 10,

    /// <summary>
    /// nop Vendor when you want vendor pages / multi-tenant semantics.
    /// </summary>
    Vendor = 20
}

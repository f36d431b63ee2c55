namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Wix Stores API gateway version.
/// </summary>
public enum CatalogVersionMode
{
    /// <summary>
    /// Zero is the default for an unset setting, so neither V1 nor V3 is forced.
    /// </summary>
    Auto = 0,

    /// <summary>v1 Catalog: query-products-with-inventory</summary>
    V1 = 10,

    /// <summary>v3 API Catalog: query-products</summary>
    V3 = 20
}

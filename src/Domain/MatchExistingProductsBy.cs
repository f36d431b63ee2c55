namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How to match existing nop products during product load (Updating products migration option).
/// </summary>
public enum MatchExistingProductsBy
{
    /// <summary>
    /// Never update existing nop products.
    /// </summary>
    None = 0,

    /// <summary>
    /// Match nop product SKU to Wix product code.
    /// </summary>
    Sku = 10,

    /// <summary>
    /// Match SEO slug (nop UrlRecord / Wix slug) to existing product URL.
    /// </summary>
    Slug = 20
}

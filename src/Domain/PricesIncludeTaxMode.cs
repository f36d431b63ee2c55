namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How to map Wix prices when NopProductPriceIncludesTax differs.
/// </summary>
public enum PricesIncludeTaxMode
{
    /// <summary>
    /// Use nop settings but convert Wix amounts if includeTax flags disagree.
    /// </summary>
    Auto = 0,

    /// <summary>
    /// Treat Wix money as gross (include tax) and convert to nop store policy.
    /// </summary>
    IncludeTax = 10,

    /// <summary>
    /// Treat Wix money as net (exclude tax) and convert.
    /// </summary>
    ExcludeTax = 20
}

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How Wix product modifiers map to nop.
/// </summary>
public enum ModifiersMode
{
    /// <summary>
    /// Zero is the default for an unset setting, so modifiers are not mapped to nop.
    /// </summary>
    Ignore = 0,

    /// <summary>
    /// Map choices/fields to nop ProductAttributeMapping + values.
    /// </summary>
    ProductAttributes = 10
}

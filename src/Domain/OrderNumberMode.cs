namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// How nop Custom Order Number is set for imported orders.
/// </summary>
public enum OrderNumberMode
{
    /// <summary>
    /// Store Wix human order id verbatim (e.g. 000123) on Order.CustomOrderNumber.
    /// </summary>
    WixNumber = 0,

    /// <summary>
    /// Clear CustomOrderNumber and let nop assign its default number.
    /// </summary>
    NopGenerated = 20
}


namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// The nop entity names that maps are saved under
/// </summary>
public static class NopEntityNames
{
    /// <summary>A customer</summary>
    public const string Customer = nameof(Nop.Core.Domain.Customers.Customer);

    /// <summary>A picture</summary>
    public const string Picture = nameof(Nop.Core.Domain.Media.Picture);
}

/// <summary>
/// Keys of the run bag that the file and link handling shares
/// </summary>
public static class RicosLinkKeys
{
    /// <summary>The bag key of the product id (or slug) to product URL lookup that Ricos product links use</summary>
    public const string ProductUrlLookupKey = "product-url-lookup";
}

/// <summary>
/// Messages about Wix media
/// </summary>
public static class WixMediaMessages
{
    /// <summary>The error of an SVG image when the store does not allow SVG uploads</summary>
    public const string SvgRejectedMessage = "SVG images are not allowed by the media settings (AllowSvgUploads).";
}

/// <summary>
/// Keys of values that the migrators keep in the run bag
/// </summary>
public static class MigrationContextBag
{
    /// <summary>Whether the catalog has products with variants</summary>
    public const string HasVariants = "has-variants";
}

/// <summary>
/// Keys of values that the migrators cache in the run bag
/// </summary>
public static class MigrationCacheKeys
{
    /// <summary>The warehouse that shipments are made from</summary>
    public const string ShipmentWarehouseId = "shipment-warehouse-id";
}

/// <summary>
/// Keys of the customer step's cached values and once-per-run messages
/// </summary>
public static class CustomerBagKeys
{
    /// <summary>The customer roles by name</summary>
    public const string RolesByName = "customer-roles-by-name";

    /// <summary>The newsletter subscription type</summary>
    public const string NewsletterType = "newsletter-type";

    /// <summary>The message about generated e-mail addresses</summary>
    public const string GeneratedEmails = "generated-emails";
}

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Builds the source keys ("prefix:id") under which Wix records are staged, mapped, undone and redirected.
/// </summary>
public static partial class WixKey
{
    #region Constants

    private const char Separator = ':';

    /// <summary>Key prefix of Wix products.</summary>
    public const string Product = "product";

    /// <summary>Key prefix of Wix categories (collections).</summary>
    public const string Category = "category";

    /// <summary>Key prefix of Wix coupons.</summary>
    public const string Coupon = "coupon";

    /// <summary>Key prefix of Wix discount rules.</summary>
    public const string DiscountRule = "discount-rule";

    /// <summary>Source key of the site's own map row.</summary>
    public const string SiteInfo = "site-info";

    /// <summary>Weight unit source: the unit the site's orders carry.</summary>
    public const string OrdersWeightUnitSource = "orders";

    /// <summary>Weight unit source: none was found and the default was taken.</summary>
    public const string DefaultWeightUnitSource = "default";

    #endregion

    #region Utilities

    [GeneratedRegex(@"_w\d+(?=(\.[A-Za-z0-9]+)?$)")]
    private static partial Regex WidthSuffixRegex();

    #endregion

    #region Methods

    /// <summary>The key of a record under a prefix.</summary>
    public static string For(string prefix, string id) => prefix + Separator + id;

    /// <summary>The key of a record of an entity type; the same as <see cref="For(string, string)"/> with the type's name.</summary>
    public static string For(WixEntityType entityType, string id) => For(entityType.ToString(), id);

    /// <summary>The id part of a key; null when there is no key, empty when the key holds no id.</summary>
    public static string Id(string key)
    {
        var separator = key?.IndexOf(Separator) ?? -1;
        return separator < 0 ? null : key[(separator + 1)..];
    }

    /// <summary>The key a staging row is stored under: the key itself, so that maps saved from the row match <see cref="For(string, string)"/>.</summary>
    public static string StagingKey(string key) => key;

    /// <summary>The key of a guest buyer, by email.</summary>
    public static string ForGuest(string email) => For(WixMigrationDefaults.GuestKeyPrefix, email?.Trim().ToLowerInvariant());

    /// <summary>
    /// The key of an image, on its bare Wix media id: the URL's file name, without a "/v1/..." transformation
    /// and without a "_wN" width suffix, so an original and its resized variants share one key.
    /// </summary>
    public static string ForImage(string url)
    {
        var path = (url ?? string.Empty).Split('?', '#')[0];
        var transform = path.IndexOf("/v1/", StringComparison.OrdinalIgnoreCase);
        if (transform > 0)
            path = path[..transform];

        return For(WixMigrationDefaults.ImageKeyPrefix, WidthSuffixRegex().Replace(path[(path.LastIndexOf('/') + 1)..], string.Empty));
    }

    /// <summary>The key of a product variant.</summary>
    public static string ForVariant(string productId, string variantId) => For(WixEntityType.ProductVariant, productId + "/" + variantId);

    /// <summary>The key of an order line.</summary>
    public static string ForOrderItem(string orderId, string lineId) => For(WixEntityType.OrderLineItem, orderId + "/" + lineId);

    /// <summary>The key of an order fulfillment.</summary>
    public static string ForFulfillment(string orderId, string fulfillmentId) => For(WixEntityType.OrderFulfillment, orderId + "/" + fulfillmentId);

    /// <summary>The key of a site page, by its path.</summary>
    public static string ForPage(string path) => For(WixEntityType.SitePage, path);

    /// <summary>A stable id for a value that has none: the lowercase hex SHA-256 of its text (64 characters).</summary>
    public static string HashId(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    #endregion
}

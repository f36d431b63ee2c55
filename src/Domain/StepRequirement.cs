/*
 * Prerequisite kinds a migrator returns from its Requirements list; the values run consecutively
 * from None at zero to PublicSite at sixteen.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public enum StepRequirement
{
    None = 0,
    Stores = 1,
    StoresAdmin = 2,
    Inventory = 3,
    Categories = 4,
    Brands = 5,
    Locations = 6,
    Orders = 7,
    Discounts = 8,
    Coupons = 9,
    GiftCards = 10,
    Members = 11,
    Contacts = 12,
    Blog = 13,
    Seo = 14,
    SiteUrls = 15,
    /// <summary>Public Wix storefront (Playwright). No OAuth.</summary>
    PublicSite = 16
}

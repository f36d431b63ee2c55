/*
 * Migration step kinds: the entity steps are numbered one through thirteen, and Undo and Clear are
 * set apart at 90 and 91.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>Single-step kinds.</summary>
public enum MigrationStepType
{
    Site = 1,
    Locations = 2,
    Categories = 3,
    Brands = 4,
    Products = 5,
    Inventory = 6,
    Customers = 7,
    Discounts = 8,
    GiftCards = 9,
    Orders = 10,
    Blogs = 11,
    SitePages = 12,
    Redirects = 13,
    Undo = 90,
    Clear = 91
}

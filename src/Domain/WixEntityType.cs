/*
 * Kinds of Wix records handled during migration, numbered consecutively from one. Child records
 * such as variants, line items and payments are listed separately from their parents.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public enum WixEntityType
{
    Site = 1,
    Location = 2,
    Category = 3,
    CategoryProduct = 4,
    Brand = 5,
    Product = 6,
    ProductVariant = 7,
    ProductMedia = 8,
    InventoryItem = 9,
    Member = 10,
    Contact = 11,
    Guest = 12,
    CustomerAddress = 13,
    Coupon = 14,
    DiscountRule = 15,
    GiftCard = 16,
    Order = 17,
    OrderLineItem = 18,
    OrderPayment = 19,
    OrderRefund = 20,
    OrderFulfillment = 21,
    BlogPost = 22,
    BlogCategory = 23,
    BlogTag = 24,
    Comment = 25,
    SitePage = 26,
    WixRedirect = 27,
    NopMenu = 28
}

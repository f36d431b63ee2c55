/*
 * Holds the fixed set of Wix REST endpoint descriptors used by the toolkit, plus a few raw path
 * strings. Each WixEndpoint is built positionally from a snake_case key, an HTTP method, a
 * relative path, a string or null, a WixPaging mode, another string or null, a number and a
 * StepRequirement. Endpoints without parameters are get-only properties set up once, so every read
 * returns the same instance. Endpoints that need a category id or blog prefix are methods that
 * build a new descriptor on each call. No path has a host or leading slash, so every path is
 * relative.
 */
using System.Net.Http;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>Well-known Wix endpoint descriptors.</summary>
public static class WixEndpoints
{
    /// <summary>
    /// Composite format with one placeholder for the product id; used with string.Format, id "p1"
    /// gives "stores/v3/products/p1". The id is inserted as is, with no URL escaping.
    /// </summary>
    public static string ProductV3PathFormat => "stores/v3/products/{0}";

    /// <summary>
    /// Plain relative paths with no placeholder; each read returns the same literal.
    /// </summary>
    public static string ProductsCountV3Path => "stores/v3/products/count";
    public static string CategoriesCountV3Path => "stores/v1/collections/count";
    /// <summary>
    /// CategoryItems fills its single placeholder with the category id.
    /// </summary>
    public static string CategoryItemsPathFormat => "stores/v1/collections/{0}/productIds";

    /// <summary>
    /// Builds a new descriptor per call. For example, categoryId "abc" yields
    /// "stores/v1/collections/abc/productIds", while a null id is formatted as empty text and gives
    /// "stores/v1/collections//productIds". The fourth value is the only dotted one in this class.
    /// The sixth is string.Empty, where other endpoints pass "query" or null, so keep these three
    /// forms apart when editing.
    /// </summary>
    public static WixEndpoint CategoryItems(string categoryId) =>
        new(
            "category_items",
            HttpMethod.Post,
            string.Format(CategoryItemsPathFormat, categoryId),
            "collection.productIds",
            WixPaging.Cursor,
            string.Empty,
            100,
            StepRequirement.Categories);

    // Blog
    public static WixEndpoint Posts(string prefix = "blog/v3") =>
        new(
            "blog_posts",
            HttpMethod.Post,
            $"{prefix}/posts/query",
            "posts",
            WixPaging.Cursor,
            "query",
            100,
            StepRequirement.Blog);

    /// <summary>
    /// Same shape as Posts, differing only in key, the "draft-posts" path segment and the
    /// "draftPosts" value. The prefix is joined with a slash, so a prefix ending in "/" gives a
    /// double slash. The Comments endpoint further down hardcodes "blog/v3" and does not follow a
    /// custom prefix passed here.
    /// </summary>
    public static WixEndpoint DraftPosts(string prefix = "blog/v3") =>
        new(
            "blog_draft_posts",
            HttpMethod.Post,
            $"{prefix}/draft-posts/query",
            "draftPosts",
            WixPaging.Cursor,
            "query",
            100,
            StepRequirement.Blog);

    /// <summary>
    /// Unlike the post endpoints, blog categories and tags use WixPaging.Offset rather than Cursor,
    /// while keeping the "query" value and the number 100.
    /// </summary>
    public static WixEndpoint BlogCategories(string prefix = "blog/v3") =>
        new(
            "blog_categories",
            HttpMethod.Post,
            $"{prefix}/categories/query",
            "postCategories",
            WixPaging.Offset,
            "query",
            100,
            StepRequirement.Blog);

    /// <summary>
    /// Differs from BlogCategories only in key, path segment and the "tags" value.
    /// </summary>
    public static WixEndpoint BlogTags(string prefix = "blog/v3") =>
        new(
            "blog_tags",
            HttpMethod.Post,
            $"{prefix}/tags/query",
            "tags",
            WixPaging.Offset,
            "query",
            100,
            StepRequirement.Blog);

    // Store metadata
    public static WixEndpoint CatalogVersion { get; } = new(
        "catalog_version",
        HttpMethod.Get,
        "stores/v1/products/category/catalogVersion",
        null,
        WixPaging.None,
        null,
        0,
        StepRequirement.Stores);

    /// <summary>
    /// Like every unpaged GET endpoint in this class it passes 0 for the number. Unlike
    /// CatalogVersion and SiteProperties, it still supplies a field value, "eCommerce".
    /// </summary>
    public static WixEndpoint SiteUrls { get; } = new(
        "site_urls",
        HttpMethod.Get,
        "site-urls/v1/site-urls",
        "eCommerce",
        WixPaging.None,
        null,
        0,
        StepRequirement.SiteUrls);

    /// <summary>
    /// The only endpoint here gated by StepRequirement.None.
    /// </summary>
    public static WixEndpoint SiteProperties { get; } = new(
        "site_properties",
        HttpMethod.Get,
        "site-properties/v4/properties",
        null,
        WixPaging.None,
        null,
        0,
        StepRequirement.None);

    /// <summary>
    /// Although fetched with GET, locations are offset-paged with the number 1000, as are contact
    /// labels below.
    /// </summary>
    public static WixEndpoint Locations { get; } = new(
        "locations",
        HttpMethod.Get,
        "locations/v1/locations",
        "locations",
        WixPaging.Offset,
        null,
        1000,
        StepRequirement.Locations);

    // Contact labels
    public static WixEndpoint Labels { get; } = new(
        "labels",
        HttpMethod.Get,
        "contacts/v2/labels",
        "items",
        WixPaging.Offset,
        null,
        1000,
        StepRequirement.Contacts);

    // V1 paths
    public static WixEndpoint ProductsV1 { get; } = new(
        "products",
        HttpMethod.Post,
        "catalog/v1/products/query",
        "products",
        WixPaging.Offset,
        null,
        100,
        StepRequirement.Stores);

    /// <summary>
    /// Collections are gated by StepRequirement.Categories, not Stores, even though they sit beside
    /// the v1 product query.
    /// </summary>
    public static WixEndpoint CollectionsV1 { get; } = new(
        "collections",
        HttpMethod.Post,
        "catalog/v1/collections/query",
        "collections",
        WixPaging.Offset,
        null,
        100,
        StepRequirement.Categories);

    /// <summary>
    /// Shares the key "inventory" and the Inventory requirement with InventoryV3, just as
    /// ProductsV1 and ProductsV3 share "products". Each pair differs in path, paging mode and, for
    /// inventory, number (100 here, 1000 there). Which one applies therefore depends on the
    /// property a caller reads, not on the key.
    /// </summary>
    public static WixEndpoint InventoryV1 { get; } = new(
        "inventory",
        HttpMethod.Post,
        "stores/v1/inventoryItems/query",
        "inventoryItems",
        WixPaging.Offset,
        null,
        100,
        StepRequirement.Inventory);

    // V3 paths
    public static WixEndpoint ProductsV3 { get; } = new(
        "products",
        HttpMethod.Post,
        "catalog/v3/products/query",
        "products",
        WixPaging.Cursor,
        null,
        100,
        StepRequirement.Stores);

    /// <summary>
    /// V3 variants query.
    /// </summary>
    public static WixEndpoint VariantsV3 { get; } = new(
        "variants",
        HttpMethod.Post,
        "catalog/v1/variants/query",
        "variants",
        WixPaging.Cursor,
        null,
        1000,
        StepRequirement.Stores);

    /// <summary>
    /// Cursor-paged with 1000, the same number as the v3 variants and categories queries.
    /// </summary>
    public static WixEndpoint InventoryV3 { get; } = new(
        "inventory",
        HttpMethod.Post,
        "stores/v3/inventory-items/query",
        "inventoryItems",
        WixPaging.Cursor,
        null,
        1000,
        StepRequirement.Inventory);

    /// <summary>
    /// V3 categories query path.
    /// </summary>
    public static WixEndpoint CategoriesV3 { get; } = new(
        "categories",
        HttpMethod.Post,
        "stores/v3/categories/query",
        "categories",
        WixPaging.Cursor,
        null,
        1000,
        StepRequirement.Categories);

    /// <summary>
    /// Brands query.
    /// </summary>
    public static WixEndpoint BrandsV3 { get; } = new(
        "brands",
        HttpMethod.Post,
        "members/v3/brands/query",
        "brands",
        WixPaging.Cursor,
        null,
        100,
        StepRequirement.Brands);

    /// <summary>
    /// Members and contacts are both offset-paged, but contacts use 1000 while members use 100.
    /// </summary>
    public static WixEndpoint Members { get; } = new(
        "members",
        HttpMethod.Post,
        "members/v1/members/query",
        "members",
        WixPaging.Offset,
        null,
        100,
        StepRequirement.Members);

    public static WixEndpoint Contacts { get; } = new(
        "contacts",
        HttpMethod.Post,
        "contacts/v4/contacts/query",
        "contacts",
        WixPaging.Offset,
        null,
        1000,
        StepRequirement.Contacts);

    /// <summary>
    /// Orders use a search path instead of a query path, cursor paging, and the "query" value
    /// shared with the blog endpoints.
    /// </summary>
    public static WixEndpoint Orders { get; } = new(
        "orders",
        HttpMethod.Post,
        "ecom/v1/orders/search",
        "orders",
        WixPaging.Cursor,
        "query",
        100,
        StepRequirement.Orders);

    /// <summary>
    /// Transactions and fulfillments use WixPaging.None yet pass 100 as the number, unlike the
    /// unpaged GET endpoints, which pass 0.
    /// </summary>
    public static WixEndpoint OrderTransactions { get; } = new(
        "order_transactions",
        HttpMethod.Post,
        "ecom/v1/orderTransactions/query",
        "orderTransactions",
        WixPaging.None,
        null,
        100,
        StepRequirement.Orders);

    public static WixEndpoint OrderFulfillments { get; } = new(
        "order_fulfillments",
        HttpMethod.Post,
        "ecom/v1/fulfillments/query",
        "orderFulfillments",
        WixPaging.None,
        null,
        100,
        StepRequirement.Orders);

    /// <summary>
    /// Coupons are the only promotion endpoint here on Offset paging; discount rules and gift cards
    /// use Cursor.
    /// </summary>
    public static WixEndpoint Coupons { get; } = new(
        "coupons",
        HttpMethod.Post,
        "coupons/v1/coupons/query",
        "coupons",
        WixPaging.Offset,
        null,
        100,
        StepRequirement.Coupons);

    public static WixEndpoint DiscountRules { get; } = new(
        "discount_rules",
        HttpMethod.Post,
        "discounts/rules/v1/discount-rules/query",
        "discountRules",
        WixPaging.Cursor,
        null,
        100,
        StepRequirement.Discounts);

    public static WixEndpoint GiftCards { get; } = new(
        "gift_cards",
        HttpMethod.Post,
        "gift-cards/v1/gift-cards/query",
        "giftCards",
        WixPaging.Cursor,
        null,
        100,
        StepRequirement.GiftCards);

    /// <summary>
    /// Blog post comments.
    /// </summary>
    public static WixEndpoint Comments { get; } = new(
        "comments",
        HttpMethod.Post,
        "blog/v3/comments/query",
        "comments",
        WixPaging.Cursor,
        null,
        100,
        StepRequirement.Blog);

    /// <summary>
    /// SEO redirects.
    /// </summary>
    public static WixEndpoint Redirects { get; } = new(
        "redirects",
        HttpMethod.Get,
        "redirects-sitelinks-router/v1/redirects",
        "redirects",
        WixPaging.None,
        null,
        0,
        StepRequirement.Seo);
}

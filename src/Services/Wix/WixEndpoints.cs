using System.Net.Http;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>Well-known Wix endpoint descriptors.</summary>
public static class WixEndpoints
{
    public static string ProductV3PathFormat => "stores/v3/products/{0}";

    public static string ProductsCountV3Path => "stores/v3/products/count";
    public static string CategoriesCountV3Path => "stores/v1/collections/count";
    public static string CategoryItemsPathFormat => "stores/v1/collections/{0}/productIds";

    public static WixEndpoint CategoryItems(string categoryId) =>
        new(
            "category_items",
            HttpMethod.Post,
            string.Format(CategoryItemsPathFormat, categoryId),
            "collection.productIds",
            WixPaging.Cursor,
            string.Empty,
            PageSize: 100,
            StepRequirement.Categories);

    // Blog
    public static WixEndpoint Posts(string prefix = "blog/v3") =>
        new(
            "blog_posts",
            HttpMethod.Post,
            $"{prefix}/posts/query",
            dataPropertyName: "posts",
            paging: WixPaging.Cursor,
            queryFilter: "{}",
            PageSize: 100,
            StepRequirement.Blog);

    public static WixEndpoint DraftPosts(string prefix = "blog/v3") =>
        new(
            "blog_draft_posts",
            HttpMethod.Post,
            $"{prefix}/draft-posts/query",
            dataPropertyName: "draftPosts",
            paging: WixPaging.Cursor,
            queryFilter: "{}",
            PageSize: 100,
            StepRequirement.Blog);

    public static WixEndpoint BlogCategories(string prefix = "blog/v3") =>
        new(
            "blog_categories",
            HttpMethod.Post,
            $"{prefix}/categories/query",
            dataPropertyName: "postCategories",
            paging: WixPaging.Offset,
            queryFilter: "{}",
            PageSize: 100,
            StepRequirement.Blog);

    public static WixEndpoint BlogTags(string prefix = "blog/v3") =>
        new(
            "blog_tags",
            HttpMethod.Post,
            $"{prefix}/tags/query",
            dataPropertyName: "tags",
            paging: WixPaging.Offset,
            queryFilter: "{}",
            PageSize: 100,
            StepRequirement.Blog);

    // Store metadata
    public static WixEndpoint CatalogVersion { get; } = new(
        "catalog_version",
        HttpMethod.Get,
        "stores/v1/products/category/catalogVersion",
        dataPropertyName: null,
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 0,
        StepRequirement.Stores);

    public static WixEndpoint SiteUrls { get; } = new(
        "site_urls",
        HttpMethod.Get,
        "site-urls/v1/site-urls",
        dataPropertyName: "eCommerce",
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 0,
        StepRequirement.SiteUrls);

    public static WixEndpoint SiteProperties { get; } = new(
        "site_properties",
        HttpMethod.Get,
        "site-properties/v4/properties",
        dataPropertyName: null,
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 0,
        StepRequirement.None);

    public static WixEndpoint Locations { get; } = new(
        "locations",
        HttpMethod.Get,
        "locations/v1/locations",
        dataPropertyName: "locations",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Locations);

    // Contact labels
    public static WixEndpoint Labels { get; } = new(
        "labels",
        HttpMethod.Get,
        "contacts/v2/labels",
        dataPropertyName: "items",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Contacts);

    // V1 paths
    public static WixEndpoint ProductsV1 { get; } = new(
        "products",
        HttpMethod.Post,
        "catalog/v1/products/query",
        dataPropertyName: "products",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Stores);

    public static WixEndpoint CollectionsV1 { get; } = new(
        "collections",
        HttpMethod.Post,
        "catalog/v1/collections/query",
        dataPropertyName: "collections",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Categories);

    public static WixEndpoint InventoryV1 { get; } = new(
        "inventory",
        HttpMethod.Post,
        "stores/v1/inventoryItems/query",
        dataPropertyName: "inventoryItems",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Inventory);

    // V3 paths
    public static WixEndpoint ProductsV3 { get; } = new(
        "products",
        HttpMethod.Post,
        "catalog/v3/products/query",
        dataPropertyName: "products",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Stores);

    /// <summary>
    /// V3 variants query.
    /// </summary>
    public static WixEndpoint VariantsV3 { get; } = new(
        "variants",
        HttpMethod.Post,
        "catalog/v1/variants/query",
        dataPropertyName: "variants",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Stores);

    public static WixEndpoint InventoryV3 { get; } = new(
        "inventory",
        HttpMethod.Post,
        "stores/v3/inventory-items/query",
        dataPropertyName: "inventoryItems",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Inventory);

    /// <summary>
    /// V3 categories query path.
    /// </summary>
    public static WixEndpoint CategoriesV3 { get; } = new(
        "categories",
        HttpMethod.Post,
        "stores/v3/categories/query",
        dataPropertyName: "categories",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Categories);

    /// <summary>
    /// Brands query.
    /// </summary>
    public static WixEndpoint BrandsV3 { get; } = new(
        "brands",
        HttpMethod.Post,
        "members/v3/brands/query",
        dataPropertyName: "brands",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Brands);

    public static WixEndpoint Members { get; } = new(
        "members",
        HttpMethod.Post,
        "members/v1/members/query",
        dataPropertyName: "members",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Members);

    public static WixEndpoint Contacts { get; } = new(
        "contacts",
        HttpMethod.Post,
        "contacts/v4/contacts/query",
        dataPropertyName: "contacts",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 1000,
        StepRequirement.Contacts);

    public static WixEndpoint Orders { get; } = new(
        "orders",
        HttpMethod.Post,
        "ecom/v1/orders/search",
        dataPropertyName: "orders",
        paging: WixPaging.Cursor,
        queryFilter: "{}",
        PageSize: 100,
        StepRequirement.Orders);

    public static WixEndpoint OrderTransactions { get; } = new(
        "order_transactions",
        HttpMethod.Post,
        "ecom/v1/orderTransactions/query",
        dataPropertyName: "orderTransactions",
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Orders);

    public static WixEndpoint OrderFulfillments { get; } = new(
        "order_fulfillments",
        HttpMethod.Post,
        "ecom/v1/fulfillments/query",
        dataPropertyName: "orderFulfillments",
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Orders);

    public static WixEndpoint Coupons { get; } = new(
        "coupons",
        HttpMethod.Post,
        "coupons/v1/coupons/query",
        dataPropertyName: "coupons",
        paging: WixPaging.Offset,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Coupons);

    public static WixEndpoint DiscountRules { get; } = new(
        "discount_rules",
        HttpMethod.Post,
        "discounts/rules/v1/discount-rules/query",
        dataPropertyName: "discountRules",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Discounts);

    public static WixEndpoint GiftCards { get; } = new(
        "gift_cards",
        HttpMethod.Post,
        "gift-cards/v1/gift-cards/query",
        dataPropertyName: "giftCards",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.GiftCards);

    /// <summary>
    /// Blog post comments.
    /// </summary>
    public static WixEndpoint Comments { get; } = new(
        "comments",
        HttpMethod.Post,
        "blog/v3/comments/query",
        dataPropertyName: "comments",
        paging: WixPaging.Cursor,
        queryFilter: null,
        PageSize: 100,
        StepRequirement.Blog);

    /// <summary>
    /// SEO redirects.
    /// </summary>
    public static WixEndpoint Redirects { get; } = new(
        "redirects",
        HttpMethod.Get,
        "redirects-sitelinks-router/v1/redirects",
        dataPropertyName: "redirects",
        paging: WixPaging.None,
        queryFilter: null,
        PageSize: 0,
        StepRequirement.Seo);
}

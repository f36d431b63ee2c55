using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit;

/// <summary>
/// Settings for the Wix Migration Toolkit
/// </summary>
public class WixMigrationSettings : ISettings
{
    #region Defaults

    /// <summary>
    /// The Wix prefix of product pages when none is set
    /// </summary>
    public const string DefaultProductUrlPrefix = "product-page";

    /// <summary>
    /// The Wix prefix of category pages when none is set
    /// </summary>
    public const string DefaultCategoryUrlPrefix = "category";

    /// <summary>
    /// The Wix prefix of blog post pages when none is set
    /// </summary>
    public const string DefaultBlogPostUrlPrefix = "post";

    #endregion

    /// <summary>
    /// Gets or sets a value that determines whether migration is enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the Wix API key
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the selected Wix site
    /// </summary>
    public string SiteId { get; set; }

    /// <summary>
    /// Gets or sets the public site URL
    /// </summary>
    public string SiteUrl { get; set; }

    #region Source and catalog version

    /// <summary>
    /// Gets or sets catalog version mode
    /// </summary>
    public CatalogVersionMode CatalogVersionMode { get; set; }

    /// <summary>
    /// Gets or sets the custom prefix of product pages
    /// </summary>
    public string ProductUrlPrefix { get; set; }

    /// <summary>
    /// Gets or sets the custom prefix of category pages
    /// </summary>
    public string CategoryUrlPrefix { get; set; }

    /// <summary>
    /// Gets or sets the custom prefix of blog post pages
    /// </summary>
    public string BlogPostUrlPrefix { get; set; }

    /// <summary>
    /// Gets or sets the number of entities read in parallel from the Wix API
    /// </summary>
    public int ReadParallelism { get; set; }

    /// <summary>
    /// Gets or sets an optional fixed delay in milliseconds between Wix requests
    /// </summary>
    public int RequestDelayMs { get; set; }

    /// <summary>
    /// Gets or sets the time in milliseconds after which a Wix request is logged as slow
    /// </summary>
    public int SlowResponseMs { get; set; }

    #endregion

    #region Scope

    /// <summary>
    /// Gets or sets a value indicating whether to limit the import to the store currently selected in admin
    /// </summary>
    public bool LimitToTargetStore { get; set; }

    #endregion

    #region Locations and warehouses

    /// <summary>
    /// Gets or sets a value indicating whether to import inventory locations as Warehouses
    /// </summary>
    public bool ImportLocations { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to match warehouses to existing warehouses by name
    /// </summary>
    public bool MatchExistingWarehousesByName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to store quantities per Warehouse (Advanced Inventory) instead of ProductWarehouseInventory
    /// </summary>
    public bool UseAdvancedInventoryPerLocation { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the default warehouse; 0 means none
    /// </summary>
    public int DefaultWarehouseId { get; set; }

    #endregion

    #region Categories

    /// <summary>
    /// Gets or sets a value indicating whether to import categories
    /// </summary>
    public bool ImportCategories { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the system collection AllProducts is skipped
    /// </summary>
    public bool SkipAllProductsCollection { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether hidden categories are imported
    /// </summary>
    public bool ImportHiddenCategories { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to match categories to existing ones by slug (URL) instead of name
    /// </summary>
    public bool MatchExistingCategoriesBySlug { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the parent category for the top-level categories; 0 means root
    /// </summary>
    public int CategoriesParentCategoryId { get; set; }

    #endregion

    #region Brands

    /// <summary>
    /// Gets or sets a value indicating whether to import brands
    /// </summary>
    public bool ImportBrands { get; set; }

    /// <summary>
    /// Gets or sets the brand import mode
    /// </summary>
    public BrandMode BrandMode { get; set; }

    #endregion

    #region Products and variants

    /// <summary>
    /// Gets or sets a value indicating whether to import products
    /// </summary>
    public bool ImportProducts { get; set; }

    /// <summary>
    /// Gets or sets the published status import mode
    /// </summary>
    public ProductPublishMode ProductPublishMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether hidden products are imported
    /// </summary>
    public bool ImportHiddenProducts { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether products available only in a subscription are skipped
    /// </summary>
    public bool SkipSubscriptionOnlyProducts { get; set; }

    /// <summary>
    /// Gets or sets how migrated products are matched to existing ones
    /// </summary>
    public MatchExistingProductsBy MatchExistingProductsBy { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether ribbons are imported as product tags
    /// </summary>
    public bool ImportRibbonsAsTags { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether additionalInfoSections are imported
    /// </summary>
    public bool ImportInfoSections { get; set; }

    /// <summary>
    /// Gets or sets how product modifiers are migrated
    /// </summary>
    public ModifiersMode ModifiersMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a short description is generated
    /// </summary>
    public bool GenerateShortDescription { get; set; }

    /// <summary>
    /// Gets or sets the SKU used for the main variant of multi-variant products
    /// </summary>
    public string ProductSkuForMultiVariant { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the tax category assigned to migrated products
    /// </summary>
    public int DefaultTaxCategoryId { get; set; }

    /// <summary>
    /// Gets or sets the weight unit mapping used for migrated products
    /// </summary>
    public string WeightUnit { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether color swatches are imported as color squares
    /// </summary>
    public bool UseColorSquaresForSwatches { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether hosted videos are imported as embedded/link videos
    /// </summary>
    public bool ImportHostedVideosAsLinks { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether backorders are allowed for products with pre-order enabled
    /// </summary>
    public bool AllowBackordersForPreorder { get; set; }

    #endregion

    #region Content and images

    /// <summary>
    /// Gets or sets a value indicating whether to sanitize HTML content
    /// </summary>
    public bool SanitizeHtml { get; set; }

    /// <summary>
    /// Gets or sets how embedded content images are handled
    /// </summary>
    public ContentImagesMode ContentImagesMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to download images
    /// </summary>
    public bool DownloadImages { get; set; }

    /// <summary>
    /// Gets or sets the number of parallel image downloads
    /// </summary>
    public int ImageDownloadParallelism { get; set; }

    /// <summary>
    /// Gets or sets the maximum image size to download in MB; 0 means no limit
    /// </summary>
    public int SkipImagesLargerThanMb { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether images of migrated variants become combination pictures
    /// </summary>
    public bool ImportVariantImagesAsCombinationPictures { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the product's pictures that are no longer in the migration source are removed
    /// </summary>
    public bool RemoveMissingPictures { get; set; }

    #endregion

    #region Inventory and stock

    /// <summary>
    /// Gets or sets a value indicating whether to import stock quantities
    /// </summary>
    public bool ImportInventory { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to update existing entities
    /// </summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to update only changed entities
    /// </summary>
    public bool UpdateOnlyChanged { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to overwrite an administrator's changes
    /// </summary>
    public bool OverwriteAdminEditableFields { get; set; }

    #endregion

    #region Customers

    /// <summary>
    /// Gets or sets a value indicating whether to import customers
    /// </summary>
    public bool ImportCustomers { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to import site members
    /// </summary>
    public bool ImportMembers { get; set; }

    /// <summary>
    /// Gets or sets the contact import mode
    /// </summary>
    public ContactsMode ContactsMode { get; set; }

    /// <summary>
    /// Gets or sets the stored password mode
    /// </summary>
    public PasswordMode PasswordMode { get; set; }

    /// <summary>
    /// Gets or sets the shared imported-account password
    /// </summary>
    public string FixedPassword { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the email informing about password recovery is sent only to customers with an order
    /// </summary>
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }

    /// <summary>
    /// Gets or sets the system name of the additional customer role to assign; empty means Registered only
    /// </summary>
    public string ExtraCustomerRoleSystemName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to import customers without an email address
    /// </summary>
    public bool ImportCustomersWithoutEmail { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to import contacts with an email that does not match the standard format
    /// </summary>
    public bool AllowInvalidEmails { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether newsletter consents are imported
    /// </summary>
    public bool ImportNewsletterSubscriptions { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether email marketing labels are imported as roles
    /// </summary>
    public bool ImportContactLabelsAsRoles { get; set; }

    #endregion

    #region Orders

    /// <summary>
    /// Gets or sets a value indicating whether to import orders
    /// </summary>
    public bool ImportOrders { get; set; }

    /// <summary>
    /// Gets or sets the start date (UTC) of orders to import
    /// </summary>
    public DateTime? OrdersFromDateUtc { get; set; }

    /// <summary>
    /// Gets or sets the end date (UTC) of orders to import
    /// </summary>
    public DateTime? OrdersToDateUtc { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether cancelled orders are imported
    /// </summary>
    public bool ImportCancelledOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether pending orders are imported
    /// </summary>
    public bool ImportPendingOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether archived orders are imported
    /// </summary>
    public bool ImportArchivedOrders { get; set; }

    /// <summary>
    /// Gets or sets the order number scheme
    /// </summary>
    public OrderNumberMode OrderNumberMode { get; set; }

    /// <summary>
    /// Gets or sets the prefix of order numbers
    /// </summary>
    public string OrderNumberPrefix { get; set; }

    /// <summary>
    /// Gets or sets how tax-inclusive Wix prices are interpreted
    /// </summary>
    public PricesIncludeTaxMode PricesIncludeTaxMode { get; set; }

    /// <summary>
    /// Gets or sets the behavior for a currency missing from Currencies
    /// </summary>
    public UnknownCurrencyMode UnknownCurrencyMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the payment method is taken from Wix
    /// </summary>
    public bool PaymentMethodFromWix { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether orderFulfillments are imported as Shipment entities
    /// </summary>
    public bool CreateShipmentsFromFulfillments { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether shipments are created for fulfilled orders
    /// </summary>
    public bool CreateShipmentsForFulfilledOrders { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether order comments are imported
    /// </summary>
    public bool ImportOrderNotes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a placeholder product is created for a missing Product
    /// </summary>
    public bool PlaceholderProductsForDeletedProducts { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to reduce InventoryQuantity by the imported order quantities
    /// </summary>
    public bool AdjustStockOnOrderImport { get; set; }

    #endregion

    #region Discounts

    /// <summary>
    /// Gets or sets a value indicating whether coupons are imported
    /// </summary>
    public bool ImportDiscounts { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether expired coupons are imported
    /// </summary>
    public bool ImportExpiredCoupons { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether usage history is recorded for orders discounted with a coupon
    /// </summary>
    public bool RecordDiscountUsage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether discount rules are imported
    /// </summary>
    public bool ImportDiscountRules { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether active gift cards are imported
    /// </summary>
    public bool ImportGiftCards { get; set; }

    #endregion

    #region Blog

    /// <summary>
    /// Gets or sets a value indicating whether the blog is imported
    /// </summary>
    public bool ImportBlogs { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the language for imported blog posts
    /// </summary>
    public int BlogLanguageId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether blog posts with the Draft status are imported
    /// </summary>
    public bool ImportDraftPosts { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Wix comments of blog posts are imported
    /// </summary>
    public bool ImportBlogComments { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the cover image is embedded in the body of the blog post
    /// </summary>
    public bool EmbedCoverImageInBody { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether blog categories are mapped to tags
    /// </summary>
    public bool BlogCategoriesAsTags { get; set; }

    #endregion

    #region Site pages and redirects

    /// <summary>
    /// Gets or sets a value indicating whether site pages are imported as topics
    /// </summary>
    public bool ImportSitePages { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether policy pages are mapped to the system topics
    /// </summary>
    public bool MapPolicyPagesToNopTopics { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether URL redirects are imported
    /// </summary>
    public bool ImportRedirects { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether redirects defined in Wix are imported
    /// </summary>
    public bool ImportWixRedirects { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a redirect is created for every imported product
    /// </summary>
    public bool MaterializeProductRedirects { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether URL redirects are applied
    /// </summary>
    public bool RedirectsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code of an imported redirect
    /// </summary>
    public int RedirectStatusCode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether redirects keep the query string of the original URL
    /// </summary>
    public bool RedirectPreserveQueryString { get; set; }

    #endregion

    #region Log and execution

    /// <summary>
    /// Gets or sets the failure percentage at which the processing is stopped
    /// </summary>
    public int FailOnErrorThresholdPercent { get; set; }

    /// <summary>
    /// Gets or sets the log detail level
    /// </summary>
    public MigrationLogMode LogMode { get; set; }

    /// <summary>
    /// Gets or sets the number of minutes of silence after which a started and not finished migration is considered crashed
    /// </summary>
    public int StaleAfterMinutes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the started and not finished migration is continued after the application restarts
    /// </summary>
    public bool AutoResumeAfterRestart { get; set; }

    /// <summary>
    /// Gets or sets the number of days after which imported staging data can be deleted
    /// </summary>
    public int StagingRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the size of the password recovery email batch
    /// </summary>
    public int PasswordRecoveryBatchSize { get; set; }

    /// <summary>
    /// Gets or sets the log retention in days
    /// </summary>
    public int LogRetentionDays { get; set; }

    #endregion

    /// <summary>
    /// Gets or sets a value indicating whether to show debug info
    /// </summary>
    public bool showDebugInfo { get; set; }

    public int Version { get; set; }
}

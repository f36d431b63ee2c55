using System;
using System.Collections.Generic;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit
{
    /// <summary>
    /// Central defaults shared by the migration plugin.
    /// </summary>
    public class WixMigrationDefaults
    {
        #region Length limits

        public const int KeyMaxLength = 255;
        public const int PathMaxLength = 2000;

        #endregion

        #region System identifiers

        /// <summary>System name used by generic importer tables.</summary>
        public static string SystemName => "wix";

        /// <summary>Admin configuration route name.</summary>
        public static string ConfigurationRouteName => "Plugin.Misc.WixMigrationToolkit.Configuration";

        /// <summary>Whole-store dashboard route name.</summary>
        public static string DashboardRouteName => "Plugin.Misc.WixMigrationToolkit.Dashboard";

        /// <summary>Resource key prefix.</summary>
        public static string ResourcePrefix => "Plugin.Wix";

        /// <summary>Watchdog scheduled task name, type and repeat interval, in seconds.</summary>
        public static (string Name, string Type, int Seconds) WatchdogTask =>
            ($"{ResourcePrefix} {SystemName} watchdog", "MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.MigrationWatchdogTask", 300);

        #endregion

        #region Endpoints

        public static string ApiBaseUrl => "https://www.wixapis.com/";
        public static string MediaBaseUrl => "https://static.wixstatic.com/media/";
        public static string VideoBaseUrl => "https://genny.wix.com";
        public static string WixStoresAppId => "215238eb-22a5-4c36-9e7b-e7c08025e04e";
        public static string WixBlogAppId => "14bcded7-0066-7c35-14d7-466cb3f09103";
        public static string AllProductsCollectionId => "00000000-000000-000000-000000000001";
        public static string AllProductsCategoryHandle => "all-products";
        public static string CategoriesTreeNamespace => "@wix/list-items-v2-all-products-categories-tree";

        #endregion

        #region Wix media, weights and menus

        /// <summary>Prefix of Wix image references, "wix:image://v1/{media id}/{name}#...".</summary>
        public static string WixMediaUrlPrefix => "wix:image://";

        /// <summary>Prefix of Wix video references, "wix:video://v1/{video id}/{name}#...".</summary>
        public static string WixVideosUrlPrefix => "wix:video://";

        /// <summary>Host of the files Wix Video serves.</summary>
        public static string WixVideoHost => "https://video.wixstatic.com";

        /// <summary>Path that follows a video id in the url of its high-resolution file.</summary>
        public static string HighResVideoPath => "/1080p/mp4/file.mp4";

        /// <summary>Player embed urls, to which a video id is appended.</summary>
        public static string YoutubeEmbedBaseUrl => "https://www.youtube.com/embed/";
        public static string VimeoEmbedBaseUrl => "https://player.vimeo.com/video/";

        /// <summary>Wix name of the kilogram weight unit, and the nopCommerce system keyword of the kilogram measure.</summary>
        public static string WeightUnitKilogram => "KG";
        public static string KilogramSystemKeyword => "kg";

        /// <summary>Extra-data keys of a menu map: the published state written, and the states before and after a run.</summary>
        public static string ExtraMenuPublished => "menuPublished";
        public static string ExtraBeforeRunPublished => "beforeRunPublished";
        public static string ExtraAfterRunPublished => "afterRunPublished";

        #endregion

        #region Paging and retry

        public static int MaxPageSize => 100;
        public static int LargePageSize => 1000;
        public static int MinPageSize => 10;
        public static int IdsPerBatchCall => 100;
        public static int RequestTimeoutSeconds => 120;
        public static int MaxAttemptsPerRequest => 5;
        public static TimeSpan ThrottlePenalty => TimeSpan.FromSeconds(60);
        public static int MaxConsecutiveTimeoutsBeforeHalving => 2;

        #endregion

        #region Networking and safety limits

        public static string UserAgent => $"nopCommerce-{SystemName}-migration/1.0 (+backup workbench; page-size=100)";
        public static long MaxTextDownloadBytes => 20 * 1024 * 1024;

        #endregion

        #region Migration ledger locking

        public static string RunLockKey => $"{SystemName}:production-run";
        public static TimeSpan RunLockExpiration => TimeSpan.FromMinutes(10);
        public static TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(30);
        public static TimeSpan StartWait => TimeSpan.FromSeconds(10);

        /// <summary>Message of the exceptions that stop a run at a pause or cancel request.</summary>
        public static string PauseReason => "The run stopped at the request to pause or cancel it.";

        #endregion

        #region Batch sizes and thresholds

        public static int StagingInsertBatch => 500;
        public static int LoadBatchProducts => 100;
        public static int LoadBatchCustomers => 200;
        public static int LoadBatchOrders => 50;
        public static int LoadBatchDefault => 200;
        public static int SqlInChunk => 500;
        public static int CombinationsPerHeartbeat => 100;
        public static int ErrorThresholdMinimumProcessed => 20;
        public static int DryRunSamples => 20;
        public static int MaxLoggedBodyLength => 100 * 1000;

        #endregion

        #region Existing-store generated keys and placeholders

        /// <summary>
        /// Domain for generated customer email placeholders.
        /// </summary>
        public static string PlaceholderEmailDomain => "invalid.wix-migration.local";

        /// <summary>Generated-key prefix used for deleted product-key shipment imports.</summary>
        public static string DeletedProductKeyPrefix => "wix-product-deleted";

        /// <summary>Generated-key prefix used for checkouts without a Wix Stores customer.</summary>
        public static string GuestKeyPrefix => "wix-guest";

        /// <summary>Local-part prefix of the generated email of a customer without a usable one.</summary>
        public static string FallbackEmailPrefix => "customer.";

        public static string CommentAuthorKeyPrefix => $"{SystemName}-comment-author";
        public static string ImageKeyPrefix => $"{SystemName}-image";
        public static string BrandKeyPrefix => $"{SystemName}-brand";
        public static string NopMenuKeyPrefix => $"{SystemName}-nopmenu";
        public static string PlaceholderSkuPrefix => $"{SystemName}-";
        public static string GiftCardCodePrefix => $"{SystemName.ToUpperInvariant()}-GC-";
        /// <summary>Key prefix and nop entity name of gift card maps; the Wix card type and status the extract keeps; the once-per-run key of the gift card note.</summary>
        public static string GiftCardsCollection => "GiftCard";
        public static string GiftCardTypeAmount => "AMOUNT";
        public static string ActiveGiftCardStatus => "ACTIVE";
        public static string Warning_NoGiftCardExportEndpoint => "no-gift-card-export-endpoint";

        /// <summary>Run bag key of the warehouse of the primary Wix location, and the nop entity name of location maps.</summary>
        public static string BagDefaultWarehouseId => "default-warehouse-id";
        public static string NopTypeWarehouse => "Warehouse";
        public static string TermReferenceProductColor => "product-color";

        public static string PaymentMethodSystemName => SystemName;
        public static string PaymentMethodPrefix => $"payment{SystemName}";
        public static string ShippingRateComputationMethodSystemName => SystemName;

        public static string RolePrefix => $"{SystemName}-";
        public static string ReservedSlugSuffixFormat => "__{0}_{1}";
        public static int NewSlugMaxLength => 200;
        public static string ShipmentTrackingUrlAttribute => $"{SystemName}TrackingUrl";
        /// <summary>Nop entity name of the shipments that order fulfillments are mapped to.</summary>
        public static string NopTypeShipment => "Shipment";
        public static string PasswordRecoverySentAttribute => $"{SystemName}PasswordRecoveryEmailSent";
        public static string PasswordRecoveryPendingAttribute => $"{SystemName}RecoveryPending";

        #endregion

        #region Caches

        public static CacheKey RedirectCacheKey => new("Plugin.Misc.WixMigrationToolkit.redirect.v1.{0}");
        public static CacheKey RedirectSlugCacheKey => new("Plugin.Misc.WixMigrationToolkit.redirect.v1.slug.{0}.{1}.{2}");
        public static CacheKey RedirectPathCacheKey => new("Plugin.Misc.WixMigrationToolkit.redirect.v1.path.{0}.{1}");
        public static string RedirectCachePrefix => "Plugin.Misc.WixMigrationToolkit.redirect.v1.";
        public static CacheKey ConnectionCacheKey => new("Plugin.Misc.WixMigrationToolkit.connection.v1.{0}");
        public static string ConnectionCachePrefix => "Plugin.Misc.WixMigrationToolkit.connection.v1.";

        /// <summary>Cache key part of the per-store redirect URL prefixes.</summary>
        public static string RedirectBasesKey => "bases";

        #endregion

        #region Hidden settings blocks

        public static string HideConnectionBlock => "hide-connection";
        public static string HideCatalogBlock => "hide-catalog";
        public static string HideCustomersBlock => "hide-customers";
        public static string HideOrdersBlock => "hide-orders";
        public static string HideContentBlock => "hide-content";
        public static string HideJobBlock => "hide-job";
        public static string HideDebugBlock => "hide-debug";
        public static string HideMapSearchBlock => "hide-mapsearch";
        public static string HideRedirectSearchBlock => "hide-redirectsearch";
        public static string HideLogSearchBlock => "hide-logsearch";

        #endregion

        #region Fixed paths and policy topics

        /// <summary>Exact-match overrides, checked in order.</summary>
        public static IReadOnlyList<(string Path, string TargetPath, bool Prefix)> FixedPaths { get; } = new[]
        {
            ("/home", "/", false), ("/homepage", "/", false),
            ("/contactus", "/contactus", false), ("/contact-us", "/contact-us", false),
            ("/about-us", "/about-us", false), ("/sitemap", "/sitemap.xml", false),
            ("/privacypolicy", "/privacy-policy", false), ("/termsofuse", "/conditions-of-use", false),
            ("/cart-page", "/cart", true), ("/cart", "/cart", true)
        };

        /// <summary>
        /// Policy page keys mapped to a shared topic system name or, failing that, an imported title file.
        /// </summary>
        public static IReadOnlyDictionary<string, (string systemName, string fixedPath)> PolicyPageTopics { get; } =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
            {
                ["Plugin.Misc.WixStoresDirectImporter.Page.20b15f0b689944c7500ebe01b5f24ff8"] = ("CopyrightNotice", null),
                ["Plugin.Misc.WixStoresDirectImporter.Page.72679625cd3f110067bddba6945baf8e"] = ("CopyrightNotice", null),
                ["Plugin.Misc.WixStoresImporter.Page.6f14364a218fefdfcd27f9b16e699e7a"] = ("PrivacyNotice", null),
                ["Plugin.Misc.WixStoresImporter.Page.8bc87f9825892321a578ba69ca434eac"] = ("PrivacyNotice", null),
                ["Plugin.Misc.WixStoresImporter.Page.c35bd2fcb3f4471186b405b4b16a3415"] = ("PrivacyNotice", null),
                ["Plugin.Misc.WixStoresDirectImporter.Page.d2bd4dc82a4713018b8566358e365f09"] = ("TermsOfUse", null),
                ["Plugin.Misc.WixStoresDirectImporter.Page.d53899fec1d20382370f95e319d29cf1"] = ("TermsOfUse", null),
                ["Plugin.Misc.WixStoresImporter.Page.39eb076584ea2364cb11d6ebe07eccce"] = ("TermsOfUse", null),
                ["Plugin.Misc.WixStoresImporter.Page.b36523679f1a1b8325d9a261791074ff"] = ("TermsOfUse", null),
                ["Plugin.Misc.WixStoresImporter.Page.terms-of-use"] = ("TermsOfUse", null),
                ["Plugin.Misc.WixStoresImporter.Page.6ebc2eeea970c5227092121669ad6964"] = (null, "Store agreement.textile"),
                ["Plugin.Misc.WixStoresImporter.Page.d71fda2859ef8675a95f40419eb87ba8"] = (null, "Store agreement.textile")
            };

        /// <summary>Wix-application path segments that are skipped.</summary>
        public static string[] WixSkippedSegments { get; } = { "_api", "_partials", "ecom" };

        /// <summary>Query keys that are dropped from stored paths.</summary>
        public static string[] DroppedQueryKeys { get; } = { "gad_source", "gbraid", "gclid", "pageName" };

        /// <summary>First path segment of the Wix knowledge base pages, which are not migrated as site pages.</summary>
        public static string KnowledgePageUrlPrefix => "knowledge-base";

        /// <summary>Target of a site page redirect when no nopCommerce entity has the page's slug.</summary>
        public static string DefaultAssetTarget => "/";

        /// <summary>URL record entity names of the entities a site page can redirect to.</summary>
        public const string EntityProduct = "Product";
        public const string EntityCategory = "Category";

        #endregion

        #region Map extra JSON keys

        /// <summary>Keys of the values kept in MigrationMap.ExtraJson.</summary>
        public static class ExtraJsonKeys
        {
            /// <summary>The path a map row without a nop entity redirects to.</summary>
            public const string TargetUrl = "url";
        }

        #endregion
    }
}

using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit
{
    /// <summary>
    /// Installs, updates and removes the plugin's locale resources
    /// </summary>
    public static class InstallLocaleResources
    {
        #region Resources

        /// <summary>
        /// Every resource key that the plugin's code and views ask for, with its English text
        /// </summary>
        public static Dictionary<string, string> Resources => new()
        {
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AdjustStockOnOrderImport"] = "Adjust stock on order import",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AllowBackordersForPreorder"] = "Allow backorders for preorder",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AllowInvalidEmails"] = "Allow invalid emails",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ApiKey"] = "API key",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AutoResumeAfterRestart"] = "Auto resume after restart",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogCategoriesAsTags"] = "Blog categories as tags",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogLanguageId"] = "Blog language ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogPostUrlPrefix"] = "Blog post URL prefix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BrandMode"] = "Brand mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CatalogVersionMode"] = "Catalog version mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CategoriesParentCategoryId"] = "Categories parent category ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CategoryUrlPrefix"] = "Category URL prefix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ContactsMode"] = "Contacts mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ContentImagesMode"] = "Content images mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CreateShipmentsForFulfilledOrders"] = "Create shipments for fulfilled orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CreateShipmentsFromFulfillments"] = "Create shipments from fulfillments",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DefaultTaxCategoryId"] = "Default tax category ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DefaultWarehouseId"] = "Default warehouse ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DownloadImages"] = "Download images",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.EmbedCoverImageInBody"] = "Embed cover image in body",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ExtraCustomerRoleSystemName"] = "Extra customer role system name",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.FailOnErrorThresholdPercent"] = "Fail on error threshold percent",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.FixedPassword"] = "Fixed password",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.GenerateShortDescription"] = "Generate short description",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImageDownloadParallelism"] = "Image download parallelism",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportArchivedOrders"] = "Import archived orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBlogComments"] = "Import blog comments",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBlogs"] = "Import blogs",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBrands"] = "Import brands",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCancelledOrders"] = "Import cancelled orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCategories"] = "Import categories",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportContactLabelsAsRoles"] = "Import contact labels as roles",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCustomers"] = "Import customers",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCustomersWithoutEmail"] = "Import customers without email",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDiscountRules"] = "Import discount rules",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDiscounts"] = "Import discounts",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDraftPosts"] = "Import draft posts",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportExpiredCoupons"] = "Import expired coupons",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportGiftCards"] = "Import gift cards",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHiddenCategories"] = "Import hidden categories",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHiddenProducts"] = "Import hidden products",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHostedVideosAsLinks"] = "Import hosted videos as links",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportInfoSections"] = "Import info sections",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportInventory"] = "Import inventory",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportLocations"] = "Import locations",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportMembers"] = "Import members",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportNewsletterSubscriptions"] = "Import newsletter subscriptions",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportOrderNotes"] = "Import order notes",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportOrders"] = "Import orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportPendingOrders"] = "Import pending orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportProducts"] = "Import products",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportRedirects"] = "Import redirects",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportRibbonsAsTags"] = "Import ribbons as tags",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportSitePages"] = "Import site pages",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportVariantImagesAsCombinationPictures"] = "Import variant images as combination pictures",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportWixRedirects"] = "Import Wix redirects",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LimitToTargetStore"] = "Limit to target store",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LogMode"] = "Log mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LogRetentionDays"] = "Log retention days",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MapPolicyPagesToNopTopics"] = "Map policy pages to nopCommerce topics",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingCategoriesBySlug"] = "Match existing categories by slug",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingProductsBy"] = "Match existing products by",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingWarehousesByName"] = "Match existing warehouses by name",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MaterializeProductRedirects"] = "Materialize product redirects",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ModifiersMode"] = "Modifiers mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrderNumberMode"] = "Order number mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrderNumberPrefix"] = "Order number prefix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersFromDateUtc"] = "Orders from date",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersToDateUtc"] = "Orders to date",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OverwriteAdminEditableFields"] = "Overwrite admin editable fields",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OverwriteExisting"] = "Overwrite existing",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PasswordMode"] = "Password mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PasswordRecoveryBatchSize"] = "Password recovery batch size",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PaymentMethodFromWix"] = "Payment method from Wix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PlaceholderProductsForDeletedProducts"] = "Placeholder products for deleted products",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PricesIncludeTaxMode"] = "Prices include tax mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductPublishMode"] = "Product publish mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductSkuForMultiVariant"] = "Product SKU for multi variant",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductUrlPrefix"] = "Product URL prefix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ReadParallelism"] = "Read parallelism",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RecordDiscountUsage"] = "Record discount usage",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectPreserveQueryString"] = "Redirect preserve query string",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectStatusCode"] = "Redirect status code",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectsEnabled"] = "Redirects enabled",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RemoveMissingPictures"] = "Remove missing pictures",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RequestDelayMs"] = "Request delay (ms)",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SanitizeHtml"] = "Sanitize HTML",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SendPasswordRecoveryOnlyToCustomersWithOrders"] = "Send password recovery only to customers with orders",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteId"] = "Site ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteUrl"] = "Site URL",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipAllProductsCollection"] = "Skip all products collection",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipImagesLargerThanMb"] = "Skip images larger than (MB)",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipSubscriptionOnlyProducts"] = "Skip subscription only products",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SlowResponseMs"] = "Slow response (ms)",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.StagingRetentionDays"] = "Staging retention days",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.StaleAfterMinutes"] = "Stale after minutes",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UnknownCurrencyMode"] = "Unknown currency mode",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UpdateOnlyChanged"] = "Update only changed",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UseAdvancedInventoryPerLocation"] = "Use advanced inventory per location",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UseColorSquaresForSwatches"] = "Use color squares for swatches",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.WeightUnit"] = "Weight unit",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.CreatedOn"] = "Created on",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Details"] = "Details",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.EntityType"] = "Entity type",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.LogLevel"] = "Log level",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Message"] = "Message",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.NopEntityId"] = "nopCommerce entity ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.RunId"] = "Run ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.CreatedFrom"] = "Created from",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.CreatedTo"] = "Created to",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.EntityType"] = "Entity type",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.LogLevel"] = "Log level",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.RunId"] = "Run ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.SearchText"] = "Search text",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.StepType"] = "Step type",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.SourceKey"] = "Source key",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.StepType"] = "Step type",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.CreatedOn"] = "Created on",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.CurrentTarget"] = "Current target",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.FollowEntity"] = "Follow entity",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.HitCount"] = "Hit count",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.IsActive"] = "Is active",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.Kind"] = "Kind",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.LastHit"] = "Last hit",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.MatchPrefix"] = "Match prefix",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.NopEntity"] = "nopCommerce entity",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.RunId"] = "Run ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.SourcePath"] = "Source path",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.StatusCode"] = "Status code",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.StoreId"] = "Store ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.TargetUrl"] = "Target URL",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.Kind"] = "Kind",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.RunId"] = "Run ID",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.SearchText"] = "Search text",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.Store"] = "Store",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Test.Path"] = "Test a path",
            ["Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Settings.showDebugInfo"] = "Show debug information",
            ["Admin.WixMigration.Field.SourcePath.Invalid"] = "The source path must be a path that starts with a slash.",
            ["Admin.WixMigration.Field.SourcePath.Required"] = "The source path is required.",
            ["Admin.WixMigration.Field.TargetUrl.Required"] = "The target URL is required.",
            ["Admin.WixMigration.Redirects.SourcePath.Duplicate"] = "A redirect for this source path already exists.",
            ["Admin.WixMigration.Redirects.SourcePath.ReservedByNop"] = "This path belongs to nopCommerce and cannot be redirected.",
            ["Admin.WixMigration.Redirects.StatusCode.Invalid"] = "The status code must be 301 or 302.",
            ["Admin.WixMigration.Redirects.TargetUrl.PrefixLoop"] = "The target lies under the prefix source path and would redirect in a loop.",
            ["Admin.WixMigration.Redirects.TargetUrl.SelfRedirect"] = "The target URL is the source path itself.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.CancelRequested"] = "Cancellation requested. The run stops after the current batch.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.ChooseOrDefaultStore"] = "Choose a store in the store scope, or set up a single store, before starting a run.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.ClearStarted"] = "Clearing the store has started (run {0}).",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.DisabledByConfiguration"] = "The migration is disabled in the configuration.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.DisabledWarning"] = "The migration is disabled. Enable it in the configuration to start runs.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.MigrationAlreadyRunning"] = "A migration run is already running.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.NoStepsSelected"] = "Select at least one step.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.NothingToPause"] = "There is no running migration to pause.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.OrderNumberPrefixEmptyWarning"] = "The order number prefix is empty: Wix order numbers may clash with existing nopCommerce order numbers.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.PauseRequested"] = "Pause requested. The run pauses after the current batch.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.Resumed"] = "The run has been resumed.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.RunDeleted"] = "The run has been deleted.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.RunNotFound"] = "The run was not found.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.RunStillRunning"] = "The run is still running. Cancel it first.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.StagingDeleted"] = "{0} staging rows deleted.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.StagingNotDeletable"] = "The staging rows of a run that can still resume cannot be deleted.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.Started"] = "The migration run has started.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.StepDisabled"] = "Disabled: {0}",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.UndoAllStarted"] = "Undo of all runs has started.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.UndoStarted"] = "Undo of the run has started.",
            [WixMigrationDefaults.ResourcePrefix + "Dashboard.UndoUnavailable"] = "This run cannot be undone.",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.DefaultLanguage.Value.Auto"] = "Automatic",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.301"] = "301 Moved permanently",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.302"] = "302 Found (temporary)",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportStock.Value.None"] = "None",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportWeightUnits.Value.Zero"] = "As in Wix",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.TaxCategory.Value.None"] = "None",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.Updated"] = "The configuration has been updated.",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.ClearLogFile.Error"] = "The debug log file could not be cleared: {0}",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.ClearLogFile.Successfully"] = "The debug log file has been cleared.",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.DownloadLogFile.Error"] = "The debug log file could not be downloaded: {0}",
            ["MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.DownloadLogFile.UnknownError"] = "The debug log file could not be downloaded.",
            ["MelveVo.WixMigrationToolkit.Notifications.Error.CouldNotGetConnectionInformation"] = "Could not connect to the Wix site: {0}",
            ["MelveVo.WixMigrationToolkit.Notifications.Success.WixSiteConnectionReceived"] = "Connected to the Wix site {0} ({1}).",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.ApiKey.Required"] = "API key is required.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.CategoriesParentCategoryId.InvalidFormat"] = "Categories parent category ID has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.FailOnErrorThresholdPercent.Range"] = "Fail on error threshold percent is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.FixedPassword.Required"] = "Fixed password is required.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.ImageDownloadParallelism.Range"] = "Image download parallelism is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.LogRetentionDays.InvalidFormat"] = "Log retention days has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.OrdersToDate.InvalidRange"] = "The orders to date must not be before the from date.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.PasswordRecoveryBatchSize.Range"] = "Password recovery batch size is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.ReadParallelism.Range"] = "Read parallelism is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.RequestDelayMs.Range"] = "Request delay (ms) is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.SiteId.InvalidFormat"] = "Site ID has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.SiteId.Required"] = "Site ID is required.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.SiteUrl.InvalidFormat"] = "Site URL has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.SkipImagesLargerThanMb.InvalidFormat"] = "Skip images larger than (MB) has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.SlowResponseMs.Range"] = "Slow response (ms) is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.StagingRetentionDays.InvalidFormat"] = "Staging retention days has an invalid value.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.StaleAfterMinutes.Range"] = "Stale after minutes is out of range.",
            ["Plugins.MelveVo.WixMigrationToolkit.Fields.WeightUnit.InvalidFormat"] = "Weight unit has an invalid value.",
        };

        #endregion

        #region Methods

        /// <summary>
        /// Adds the plugin's resources
        /// </summary>
        public static async Task InstallAsync()
        {
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Adds the resources that are missing and updates the others
        /// </summary>
        public static async Task UpdateAsync()
        {
            await InstallAsync();
        }

        /// <summary>
        /// Removes the plugin's resources and every resource under the prefix
        /// </summary>
        /// <param name="resourcePrefix">Resource name prefix</param>
        public static async Task UnInstallAsync(string resourcePrefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
            await localizationService.DeleteLocaleResourcesAsync(resourcePrefix);
        }

        #endregion
    }
}

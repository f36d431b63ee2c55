/*
 * Manages the plugin's lifecycle in nopCommerce. Install saves a complete default
 * WixMigrationSettings object, registers the watchdog schedule task and installs locale resources.
 * Uninstall removes generic attributes keyed with the plugin's system name, the settings, the task
 * and the resources under the resource prefix. Update raises the stored settings Version to the
 * release version when it is lower, then repeats the task and resource steps.
 * InstallScheduleTasksAsync returns early when a task of the watchdog type already exists, so both
 * install and update can call it, and each lifecycle method calls its base implementation only
 * after its own work.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;

using System.Linq.Expressions;

using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit
{
    /// <summary>
    /// Wix Migration Toolkit plugin
    /// </summary>
    public class WixMigrationPlugin : BasePlugin, IMiscPlugin
    {
        #region Fields

        /// <summary>
        /// Used only to resolve the configuration page URL from a named route.
        /// </summary>
        protected readonly INopUrlHelper _nopUrlHelper;
        /// <summary>
        /// Used on uninstall for a single bulk delete of generic attributes selected by key prefix.
        /// </summary>
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
        /// <summary>
        /// Tasks are looked up by their type string, which serves as the identity of the watchdog
        /// task for install, update and uninstall.
        /// </summary>
        protected readonly IScheduleTaskService _scheduleTaskService;
        protected readonly ISettingService _settingService;

        #endregion

        #region Ctor

        /// <summary>
        /// Dependencies are supplied by the container; the constructor only stores them for the
        /// lifecycle methods.
        /// </summary>
        public WixMigrationPlugin(INopUrlHelper nopUrlHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService)
        {
            _nopUrlHelper = nopUrlHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Install schedule tasks
        /// </summary>
        protected async Task InstallScheduleTasksAsync()
        {
            // WatchdogTask is deconstructed into name, type and interval in seconds; only the type
            // is used to detect an existing task.
            var (name, type, seconds) = WixMigrationDefaults.WatchdogTask;

            // Returning when a task of this type exists makes the method idempotent; UpdateAsync
            // calls it on every update, and without this check each update would insert another
            // watchdog task.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                return;

            // The task starts enabled with LastEnabledUtc set to now, and StopOnError false keeps
            // an error in one run from stopping the task.
            await _scheduleTaskService.InsertTaskAsync(new()
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = seconds,
                Name = name,
                Type = type,
                StopOnError = false
            });
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return _nopUrlHelper.RouteUrl(WixMigrationDefaults.ConfigurationRouteName);
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            //settings
            await _settingService.SaveSettingAsync(new WixMigrationSettings
            {
                Enabled = false,
                ApiKey = string.Empty,
                SiteId = string.Empty,
                SiteUrl = string.Empty,
                CatalogVersionMode = CatalogVersionMode.Auto,
                ProductUrlPrefix = string.Empty,
                CategoryUrlPrefix = string.Empty,
                BlogPostUrlPrefix = string.Empty,
                ReadParallelism = 3,
                RequestDelayMs = 0,
                SlowResponseMs = 2500,
                LimitToTargetStore = false,
                ImportLocations = true,
                MatchExistingWarehousesByName = true,
                UseAdvancedInventoryPerLocation = true,
                DefaultWarehouseId = 0,
                ImportCategories = true,
                SkipAllProductsCollection = true,
                ImportHiddenCategories = true,
                MatchExistingCategoriesBySlug = true,
                CategoriesParentCategoryId = 0,
                ImportBrands = true,
                BrandMode = BrandMode.Manufacturer,
                ImportProducts = true,
                ProductPublishMode = ProductPublishMode.AsInWix,
                ImportHiddenProducts = true,
                SkipSubscriptionOnlyProducts = true,
                MatchExistingProductsBy = MatchExistingProductsBy.None,
                ImportRibbonsAsTags = true,
                ImportInfoSections = true,
                ModifiersMode = ModifiersMode.ProductAttributes,
                GenerateShortDescription = false,
                ProductSkuForMultiVariant = string.Empty,
                DefaultTaxCategoryId = 0,
                WeightUnit = string.Empty,
                UseColorSquaresForSwatches = true,
                ImportHostedVideosAsLinks = false,
                AllowBackordersForPreorder = true,
                SanitizeHtml = true,
                ContentImagesMode = ContentImagesMode.Download,
                DownloadImages = true,
                ImageDownloadParallelism = 4,
                SkipImagesLargerThanMb = 20,
                ImportVariantImagesAsCombinationPictures = true,
                RemoveMissingPictures = false,
                ImportInventory = true,
                OverwriteExisting = true,
                UpdateOnlyChanged = true,
                OverwriteAdminEditableFields = false,
                ImportCustomers = true,
                ImportMembers = true,
                ContactsMode = ContactsMode.Customers,
                PasswordMode = PasswordMode.RandomPasswordNoEmail,
                FixedPassword = string.Empty,
                SendPasswordRecoveryOnlyToCustomersWithOrders = true,
                ExtraCustomerRoleSystemName = string.Empty,
                ImportCustomersWithoutEmail = true,
                AllowInvalidEmails = false,
                ImportNewsletterSubscriptions = true,
                ImportContactLabelsAsRoles = false,
                ImportOrders = true,
                OrdersFromDateUtc = null,
                OrdersToDateUtc = null,
                ImportCancelledOrders = true,
                ImportPendingOrders = false,
                ImportArchivedOrders = true,
                OrderNumberMode = OrderNumberMode.WixNumber,
                OrderNumberPrefix = string.Empty,
                PricesIncludeTaxMode = PricesIncludeTaxMode.Auto,
                UnknownCurrencyMode = UnknownCurrencyMode.UsePrimaryRate1,
                PaymentMethodFromWix = true,
                CreateShipmentsFromFulfillments = true,
                CreateShipmentsForFulfilledOrders = true,
                ImportOrderNotes = true,
                PlaceholderProductsForDeletedProducts = true,
                AdjustStockOnOrderImport = false,
                ImportDiscounts = true,
                ImportExpiredCoupons = false,
                RecordDiscountUsage = true,
                ImportDiscountRules = true,
                ImportGiftCards = false,
                ImportBlogs = true,
                BlogLanguageId = 0,
                ImportDraftPosts = false,
                ImportBlogComments = false,
                EmbedCoverImageInBody = true,
                BlogCategoriesAsTags = true,
                ImportSitePages = true,
                MapPolicyPagesToNopTopics = true,
                ImportRedirects = true,
                ImportWixRedirects = true,
                MaterializeProductRedirects = false,
                RedirectsEnabled = true,
                RedirectStatusCode = 301,
                RedirectPreserveQueryString = true,
                FailOnErrorThresholdPercent = 25,
                LogMode = MigrationLogMode.All,
                StaleAfterMinutes = 3,
                AutoResumeAfterRestart = true,
                StagingRetentionDays = 7,
                PasswordRecoveryBatchSize = 200,
                LogRetentionDays = 30,
                showDebugInfo = false,
                Version = PluginInfo.ReleaseVersion
            });

            //schedule tasks
            await InstallScheduleTasksAsync();

            //locales
            await InstallLocaleResources.InstallAsync();

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            // Deletes every GenericAttribute whose Key begins with the system name, regardless of
            // entity or key group, so per-entity values stored under that prefix do not outlive
            // the plugin.
            await _genericAttributeRepository.DeleteAsync(p => p.Key.StartsWith(WixMigrationDefaults.SystemName));

            // Removes all stored WixMigrationSettings values; a later install writes the full
            // default set again.
            await _settingService.DeleteSettingAsync<WixMigrationSettings>();

            // Uses the same type lookup as install; the null check lets uninstall finish when no
            // watchdog task exists.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type);
            if (task is not null)
                await _scheduleTaskService.DeleteTaskAsync(task);

            // Resources are removed by their shared prefix rather than by an explicit list of
            // names.
            await InstallLocaleResources.UnInstallAsync(WixMigrationDefaults.ResourcePrefix);

            await base.UninstallAsync();
        }

        /// <summary>
        /// Update the plugin
        /// </summary>
        /// <param name="currentVersion">Current version</param>
        /// <param name="targetVersion">Target version</param>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Version in the loaded settings holds the release number saved at install or by the
            // last update that raised it.
            var settings = await _settingService.LoadSettingAsync<WixMigrationSettings>();

            // Only an older stored version is raised. For example, stored 3 with release 5 saves
            // 5, while stored 5 with release 5, or a stored value above the release, writes
            // nothing.
            if (settings.Version < PluginInfo.ReleaseVersion)
            {
                settings.Version = PluginInfo.ReleaseVersion;

                // Saves only the Version property, so every other setting keeps the value already
                // stored, including values changed in admin.
                await _settingService.SaveSettingAsync(settings, s => s.Version);
                // Clears the settings cache so later LoadSettingAsync calls return the new Version
                // instead of a cached copy.
                await _settingService.ClearCacheAsync();
            }

            // Runs on every update, even when Version was not raised, so a setup lacking the
            // watchdog task gains it while an existing task is left unchanged.
            await InstallScheduleTasksAsync();
            // Resource update also runs regardless of whether the stored version changed.
            await InstallLocaleResources.UpdateAsync();

            // The base update runs last, after the settings, task and resource steps have
            // completed.
            await base.UpdateAsync(currentVersion, targetVersion);
        }

        #endregion
    }
}

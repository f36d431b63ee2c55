/*
 * Builds and renders the admin settings page for the Wix migration toolkit, and saves nothing. It
 * first finds the active store scope and loads the migration settings for it. When a single store
 * is chosen, it also loads the all-stores settings for the Tools values. It copies these into a
 * ConfigurationModel and converts the order date bounds to the user's time. When a store is
 * chosen, it then marks which settings have their own store-level value. Last, it calls
 * PrepareListsAsync with the same scope, reads the current admin's per-block collapse flags and
 * returns the plugin view.
 */
using System.Text.Json;
using FluentValidation;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Services.Helpers;
using Nop.Services;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

public partial class WixMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// showDebugInfo comes from the request and can only turn the debug section on. It is OR-ed
    /// with the stored all-stores flag, so passing false never hides debug info that the saved
    /// settings enable. The method reads settings and generic attributes but writes nothing, so
    /// opening the page never changes the saved configuration.
    /// </summary>
    public async Task<IActionResult> Settings(bool showDebugInfo = false)
    {
        // The static UpdateAsync is awaited first, on every request, before any setting is read.
        // Whatever work it does is therefore repeated each time the page opens. If it throws,
        // nothing else below runs and the page is not rendered.
        await InstallLocaleResources.UpdateAsync();

        // In nopCommerce the active scope is 0 when the admin edits settings for all stores, and a
        // store id otherwise. Every later branch keys off this value being greater than zero.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        //load settings for a chosen store scope
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        // For a chosen store, the all-stores settings are loaded separately, so the Tools section
        // always shows global values even when a store is selected. Example: with scope 3 there
        // are two loads, store 3 for most fields and store 0 for Tools. With scope 0 both
        // variables point at the same loaded object and only one load happens.
        var allStoresSettings = storeScope > 0 ? await _migrationSettingsService.LoadAsync(0) : settings;
        // The current customer is fetched only to read that admin's collapse flags for the page
        // sections further down.
        var customer = await _workContext.GetCurrentCustomerAsync();

        // Most fields come from the store-scoped settings. Enum settings are cast to their integer
        // values so the model holds ids for the dropdowns, and MatchExistingProductsById receives
        // the integer of the MatchExistingProductsBy enum. The Tools values come from
        // allStoresSettings instead. IsConfigured is computed by the static
        // MigrationSettingsService.HasCredentials on the scoped settings. Connection is taken from
        // the _checkedConnection field rather than from settings, so it shows whatever that field
        // holds when the request runs.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            #region Connection
            Enabled = settings.Enabled,
            ApiKey = settings.ApiKey,
            SiteId = settings.SiteId,
            SiteUrl = settings.SiteUrl,
            CatalogVersionModeId = (int)settings.CatalogVersionMode,
            ProductUrlPrefix = settings.ProductUrlPrefix,
            CategoryUrlPrefix = settings.CategoryUrlPrefix,
            BlogPostUrlPrefix = settings.BlogPostUrlPrefix,
            ReadParallelism = settings.ReadParallelism,
            RequestDelayMs = settings.RequestDelayMs,
            SlowResponseMs = settings.SlowResponseMs,
            LimitToTargetStore = settings.LimitToTargetStore,
            #endregion
            #region Stock
            ImportLocations = settings.ImportLocations,
            MatchExistingWarehousesByName = settings.MatchExistingWarehousesByName,
            UseAdvancedInventoryPerLocation = settings.UseAdvancedInventoryPerLocation,
            DefaultWarehouseId = settings.DefaultWarehouseId,
            #endregion
            #region Catalog
            ImportCategories = settings.ImportCategories,
            SkipAllProductsCollection = settings.SkipAllProductsCollection,
            ImportHiddenCategories = settings.ImportHiddenCategories,
            MatchExistingCategoriesBySlug = settings.MatchExistingCategoriesBySlug,
            CategoriesParentCategoryId = settings.CategoriesParentCategoryId,
            ImportBrands = settings.ImportBrands,
            BrandModeId = (int)settings.BrandMode,
            ImportProducts = settings.ImportProducts,
            ProductPublishModeId = (int)settings.ProductPublishMode,
            ImportHiddenProducts = settings.ImportHiddenProducts,
            SkipSubscriptionOnlyProducts = settings.SkipSubscriptionOnlyProducts,
            MatchExistingProductsById = (int)settings.MatchExistingProductsBy,
            ImportRibbonsAsTags = settings.ImportRibbonsAsTags,
            ImportInfoSections = settings.ImportInfoSections,
            ModifiersModeId = (int)settings.ModifiersMode,
            GenerateShortDescription = settings.GenerateShortDescription,
            ProductSkuForMultiVariant = settings.ProductSkuForMultiVariant,
            DefaultTaxCategoryId = settings.DefaultTaxCategoryId,
            WeightUnit = settings.WeightUnit,
            UseColorSquaresForSwatches = settings.UseColorSquaresForSwatches,
            ImportHostedVideosAsLinks = settings.ImportHostedVideosAsLinks,
            AllowBackordersForPreorder = settings.AllowBackordersForPreorder,
            SanitizeHtml = settings.SanitizeHtml,
            ContentImagesModeId = (int)settings.ContentImagesMode,
            DownloadImages = settings.DownloadImages,
            ImageDownloadParallelism = settings.ImageDownloadParallelism,
            SkipImagesLargerThanMb = settings.SkipImagesLargerThanMb,
            ImportVariantImagesAsCombinationPictures = settings.ImportVariantImagesAsCombinationPictures,
            RemoveMissingPictures = settings.RemoveMissingPictures,
            ImportInventory = settings.ImportInventory,
            OverwriteExisting = settings.OverwriteExisting,
            UpdateOnlyChanged = settings.UpdateOnlyChanged,
            OverwriteAdminEditableFields = settings.OverwriteAdminEditableFields,
        #endregion
            #region Customers
            ImportCustomers = settings.ImportCustomers,
            ImportMembers = settings.ImportMembers,
            ContactsModeId = (int)settings.ContactsMode,
            PasswordModeId = (int)settings.PasswordMode,
            FixedPassword = settings.FixedPassword,
            SendPasswordRecoveryOnlyToCustomersWithOrders = settings.SendPasswordRecoveryOnlyToCustomersWithOrders,
            ExtraCustomerRoleSystemName = settings.ExtraCustomerRoleSystemName,
            ImportCustomersWithoutEmail = settings.ImportCustomersWithoutEmail,
            AllowInvalidEmails = settings.AllowInvalidEmails,
            ImportNewsletterSubscriptions = settings.ImportNewsletterSubscriptions,
            ImportContactLabelsAsRoles = settings.ImportContactLabelsAsRoles,
        #endregion
            #region Orders
            ImportOrders = settings.ImportOrders,
            ImportCancelledOrders = settings.ImportCancelledOrders,
            ImportPendingOrders = settings.ImportPendingOrders,
            ImportArchivedOrders = settings.ImportArchivedOrders,
            OrderNumberModeId = (int)settings.OrderNumberMode,
            OrderNumberPrefix = settings.OrderNumberPrefix,
            PricesIncludeTaxModeId = (int)settings.PricesIncludeTaxMode,
            UnknownCurrencyModeId = (int)settings.UnknownCurrencyMode,
            PaymentMethodFromWix = settings.PaymentMethodFromWix,
            CreateShipmentsFromFulfillments = settings.CreateShipmentsFromFulfillments,
            CreateShipmentsForFulfilledOrders = settings.CreateShipmentsForFulfilledOrders,
            ImportOrderNotes = settings.ImportOrderNotes,
            PlaceholderProductsForDeletedProducts = settings.PlaceholderProductsForDeletedProducts,
            AdjustStockOnOrderImport = settings.AdjustStockOnOrderImport,
        #endregion
            #region Marketing
            ImportDiscounts = settings.ImportDiscounts,
            ImportExpiredCoupons = settings.ImportExpiredCoupons,
            RecordDiscountUsage = settings.RecordDiscountUsage,
            ImportDiscountRules = settings.ImportDiscountRules,
            ImportGiftCards = settings.ImportGiftCards,
        #endregion
            #region Content
            ImportBlogs = settings.ImportBlogs,
            BlogLanguageId = settings.BlogLanguageId,
            ImportDraftPosts = settings.ImportDraftPosts,
            ImportBlogComments = settings.ImportBlogComments,
            EmbedCoverImageInBody = settings.EmbedCoverImageInBody,
            BlogCategoriesAsTags = settings.BlogCategoriesAsTags,
            ImportSitePages = settings.ImportSitePages,
            MapPolicyPagesToNopTopics = settings.MapPolicyPagesToNopTopics,
        #endregion
            #region SEO
            ImportRedirects = settings.ImportRedirects,
            ImportWixRedirects = settings.ImportWixRedirects,
            MaterializeProductRedirects = settings.MaterializeProductRedirects,
            RedirectsEnabled = settings.RedirectsEnabled,
            RedirectStatusCode = settings.RedirectStatusCode,
            RedirectPreserveQueryString = settings.RedirectPreserveQueryString,
        #endregion
            #region Logging
            FailOnErrorThresholdPercent = settings.FailOnErrorThresholdPercent,
            LogModeId = (int)settings.LogMode,
        #endregion
        #region Tools
            StaleAfterMinutes = allStoresSettings.StaleAfterMinutes,
            AutoResumeAfterRestart = allStoresSettings.AutoResumeAfterRestart,
            StagingRetentionDays = allStoresSettings.StagingRetentionDays,
            PasswordRecoveryBatchSize = allStoresSettings.PasswordRecoveryBatchSize,
            LogRetentionDays = allStoresSettings.LogRetentionDays,
            ShowDebugInfo = showDebugInfo || allStoresSettings.showDebugInfo,
        #endregion
        #region Footer
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            Connection = _checkedConnection,
            #endregion
        };

        // The stored bound is in UTC and is shown in the current user's time zone, and a null
        // bound stays null so the field shows empty. Example: for a user whose zone is two hours
        // behind UTC, a stored 00:00 UTC appears as 22:00 on the previous day.
        model.OrdersFromDate = settings.OrdersFromDateUtc != null
            ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
            : null;
        // Same conversion for the upper bound. Each bound is converted on its own, so one can be
        // set while the other stays null.
        model.OrdersToDate = settings.OrdersToDateUtc != null
            ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
            : null;

        //override Connection flags
        if (storeScope > 0)
        {
            // The three credential fields share one override flag. If any of ApiKey, SiteId or
            // SiteUrl has a store-level value, all three checkboxes show as overridden. Example:
            // if store 2 stores only SiteUrl, ApiKey and SiteId are marked overridden too. The ||
            // chain stops at the first existing key, so later lookups are skipped once one is
            // found.
            var overrideCredentials = await _settingService.SettingExistsAsync(settings, x => x.ApiKey, storeScope)
                                       || await _settingService.SettingExistsAsync(settings, x => x.SiteId, storeScope)
                                       || await _settingService.SettingExistsAsync(settings, x => x.SiteUrl, storeScope);
            // Each flag asks the setting service whether a value exists for the property named in
            // the lambda at this store, not whether it differs from the global value. A store
            // value equal to the global one still counts as an override. The awaits run one after
            // another, so every flag costs a separate lookup on each page view.
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ApiKey_OverrideForStore = overrideCredentials;
            model.SiteId_OverrideForStore = overrideCredentials;
            model.SiteUrl_OverrideForStore = overrideCredentials;
            // For enum settings the lambda names the settings property, here CatalogVersionMode,
            // while the flag goes on the model's Id field. A renamed settings property must be
            // updated in the lambda, not just in the model.
            model.CatalogVersionModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CatalogVersionMode, storeScope);
            model.ProductUrlPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductUrlPrefix, storeScope);
            model.CategoryUrlPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CategoryUrlPrefix, storeScope);
            model.BlogPostUrlPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogPostUrlPrefix, storeScope);
            model.ReadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ReadParallelism, storeScope);
            model.RequestDelayMs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestDelayMs, storeScope);
            model.SlowResponseMs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SlowResponseMs, storeScope);
            model.LimitToTargetStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LimitToTargetStore, storeScope);

            //override Stock flags
            model.ImportLocations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportLocations, storeScope);
            // Stock flags follow the same rule. A property only gets a ticked override box if a
            // row keyed to the current store exists for it.
            model.MatchExistingWarehousesByName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingWarehousesByName, storeScope);
            model.UseAdvancedInventoryPerLocation_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseAdvancedInventoryPerLocation, storeScope);
            model.DefaultWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultWarehouseId, storeScope);

            //override Catalog flags
            model.ImportCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCategories, storeScope);
            model.SkipAllProductsCollection_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipAllProductsCollection, storeScope);
            model.ImportHiddenCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportHiddenCategories, storeScope);
            model.MatchExistingCategoriesBySlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingCategoriesBySlug, storeScope);
            // The override check targets the stored category id itself. The lists built later do
            // not affect whether this box is ticked.
            model.CategoriesParentCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CategoriesParentCategoryId, storeScope);
            model.ImportBrands_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBrands, storeScope);
            model.BrandModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BrandMode, storeScope);
            model.ImportProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProducts, storeScope);
            model.ProductPublishModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPublishMode, storeScope);
            model.ImportHiddenProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportHiddenProducts, storeScope);
            model.SkipSubscriptionOnlyProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipSubscriptionOnlyProducts, storeScope);
            // The lookup uses the MatchExistingProductsBy property of the settings, the same enum
            // whose integer value fills MatchExistingProductsById in the model.
            model.MatchExistingProductsById_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingProductsBy, storeScope);
            model.ImportRibbonsAsTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRibbonsAsTags, storeScope);
            model.ImportInfoSections_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInfoSections, storeScope);
            model.ModifiersModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ModifiersMode, storeScope);
            model.GenerateShortDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GenerateShortDescription, storeScope);
            model.ProductSkuForMultiVariant_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductSkuForMultiVariant, storeScope);
            model.DefaultTaxCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxCategoryId, storeScope);
            model.WeightUnit_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WeightUnit, storeScope);
            model.UseColorSquaresForSwatches_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseColorSquaresForSwatches, storeScope);
            model.ImportHostedVideosAsLinks_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportHostedVideosAsLinks, storeScope);
            model.AllowBackordersForPreorder_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowBackordersForPreorder, storeScope);
            model.SanitizeHtml_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SanitizeHtml, storeScope);
            // ContentImagesMode is an enum setting like the others. The lambda names the enum
            // property, and the flag is stored on the model's Id field.
            model.ContentImagesModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContentImagesMode, storeScope);
            model.DownloadImages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadImages, storeScope);
            model.ImageDownloadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageDownloadParallelism, storeScope);
            model.SkipImagesLargerThanMb_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipImagesLargerThanMb, storeScope);
            model.ImportVariantImagesAsCombinationPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportVariantImagesAsCombinationPictures, storeScope);
            model.RemoveMissingPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RemoveMissingPictures, storeScope);
            model.ImportInventory_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInventory, storeScope);
            // The three update-behaviour settings, OverwriteExisting, UpdateOnlyChanged and
            // OverwriteAdminEditableFields, each get their own flag. A store can override one
            // without the others, unlike the grouped credential fields.
            model.OverwriteExisting_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteExisting, storeScope);
            model.UpdateOnlyChanged_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UpdateOnlyChanged, storeScope);
            model.OverwriteAdminEditableFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteAdminEditableFields, storeScope);

            //override Customers flags
            model.ImportCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomers, storeScope);
            model.ImportMembers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportMembers, storeScope);
            model.ContactsModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContactsMode, storeScope);
            model.PasswordModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PasswordMode, storeScope);
            // The flag only says whether a store-level FixedPassword entry exists. The password
            // value itself was already copied into the model from the scoped settings.
            model.FixedPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FixedPassword, storeScope);
            model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, storeScope);
            model.ExtraCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExtraCustomerRoleSystemName, storeScope);
            model.ImportCustomersWithoutEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomersWithoutEmail, storeScope);
            model.AllowInvalidEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowInvalidEmails, storeScope);
            model.ImportNewsletterSubscriptions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportNewsletterSubscriptions, storeScope);
            model.ImportContactLabelsAsRoles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportContactLabelsAsRoles, storeScope);

            //override Orders flags
            model.ImportOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrders, storeScope);
            // The date flags check the stored UTC properties, OrdersFromDateUtc and
            // OrdersToDateUtc, although the model fields drop the Utc suffix. The checked key is
            // the settings property name.
            model.OrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersFromDateUtc, storeScope);
            model.OrdersToDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersToDateUtc, storeScope);
            model.ImportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCancelledOrders, storeScope);
            model.ImportPendingOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPendingOrders, storeScope);
            model.ImportArchivedOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportArchivedOrders, storeScope);
            model.OrderNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberMode, storeScope);
            model.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberPrefix, storeScope);
            model.PricesIncludeTaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PricesIncludeTaxMode, storeScope);
            model.UnknownCurrencyModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnknownCurrencyMode, storeScope);
            model.PaymentMethodFromWix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentMethodFromWix, storeScope);
            model.CreateShipmentsFromFulfillments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsFromFulfillments, storeScope);
            model.CreateShipmentsForFulfilledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsForFulfilledOrders, storeScope);
            model.ImportOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderNotes, storeScope);
            model.PlaceholderProductsForDeletedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PlaceholderProductsForDeletedProducts, storeScope);
            model.AdjustStockOnOrderImport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdjustStockOnOrderImport, storeScope);

            //override Marketing flags
            model.ImportDiscounts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDiscounts, storeScope);
            model.ImportExpiredCoupons_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportExpiredCoupons, storeScope);
            model.RecordDiscountUsage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RecordDiscountUsage, storeScope);
            model.ImportDiscountRules_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDiscountRules, storeScope);
            model.ImportGiftCards_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportGiftCards, storeScope);

            //override Content flags
            model.ImportBlogs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBlogs, storeScope);
            model.BlogLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogLanguageId, storeScope);
            model.ImportDraftPosts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDraftPosts, storeScope);
            model.ImportBlogComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBlogComments, storeScope);
            model.EmbedCoverImageInBody_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EmbedCoverImageInBody, storeScope);
            model.BlogCategoriesAsTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogCategoriesAsTags, storeScope);
            model.ImportSitePages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportSitePages, storeScope);
            model.MapPolicyPagesToNopTopics_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapPolicyPagesToNopTopics, storeScope);

            //override SEO flags
            model.ImportRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirects, storeScope);
            model.ImportWixRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportWixRedirects, storeScope);
            model.MaterializeProductRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaterializeProductRedirects, storeScope);
            model.RedirectsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectsEnabled, storeScope);
            // RedirectStatusCode gets an override flag like the other SEO options. The code shown
            // puts no range on the stored status code.
            model.RedirectStatusCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectStatusCode, storeScope);
            model.RedirectPreserveQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectPreserveQueryString, storeScope);

            //override Logging flags
            model.FailOnErrorThresholdPercent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FailOnErrorThresholdPercent, storeScope);
            // Only Connection through Logging get override flags. The Tools values are always read
            // from the all-stores settings, so a store-level value for them would neither be shown
            // nor marked here. When the scope is 0, every override flag keeps its default value.
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        //prepare models
        await PrepareListsAsync(model, storeScope);

        // The collapse flags are generic attributes stored per admin customer, not per store, so
        // each admin keeps their own layout across scopes. A missing attribute reads as false, so
        // a section is expanded until that admin collapses it. Only these seven sections read a
        // flag here.
        model.HideConnectionBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideConnectionBlock);
        model.HideCatalogBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideCatalogBlock);
        model.HideCustomersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideCustomersBlock);
        model.HideOrdersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideOrdersBlock);
        model.HideContentBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideContentBlock);
        model.HideJobBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideJobBlock);
        // The debug section's collapse state is read here, while whether the section shows at all
        // comes from ShowDebugInfo in the model.
        model.HideDebugBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WixMigrationDefaults.HideDebugBlock);

        // The full virtual path makes the view load from the plugin's folder instead of the
        // default view locations for this controller. Renaming or moving Settings.cshtml means
        // changing this string.
        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationSettings/Settings.cshtml", model);
    }
}

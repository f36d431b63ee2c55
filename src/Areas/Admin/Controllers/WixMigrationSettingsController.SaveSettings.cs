/*
 * Writes the posted settings form into WixMigrationSettings for the active store scope. The
 * settings are loaded for that scope, every field is copied from the model, and each one is then
 * saved with its own "override for store" flag. The connection fields (API key, site id, site URL)
 * are the exception and are overridden together as one group. A few run-control values are always
 * saved for all stores. The individual saves skip the cache clear; one clear follows, and the
 * settings are reloaded to warn when the plugin is enabled without complete credentials.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Controller for the Wix → nopCommerce migration settings page.
/// </summary>
public partial class WixMigrationSettingsController : BaseAdminController
{
	/// <summary>
	/// Called from the POST Configure only after the model validated. It reports to the admin only
	/// through the warning at its end; the connection check and its notifications happen in the
	/// caller afterwards.
	/// </summary>
	private async Task SaveSettingsAsync(ConfigurationModel model)
	{
		// load settings for a chosen store scope
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// The loaded values matter only for the connection fields kept below; every other field is
		// overwritten from the model.
		var settings = await _migrationSettingsService.LoadAsync(storeScope);

		// the Connect sub-group (API key, site id, site URL) is overridden for the store as a whole
		var connectOverrideForStore = storeScope > 0 && (model.ApiKey_OverrideForStore || model.SiteId_OverrideForStore || model.SiteUrl_OverrideForStore);
		// The loaded connection values are kept for one case: a store override is on but a field's
		// own box is unchecked. That field is then saved for the store with the value it already
		// had. For example, store 2 with only the API key box checked saves the new key plus the
		// loaded site id and site URL, all three for store 2.
		var originalApiKey = settings.ApiKey;
		var originalSiteId = settings.SiteId;
		var originalSiteUrl = settings.SiteUrl;

		// settings-scope scalars
		settings.Enabled = model.Enabled;
		// Outside a store override, every connection field is taken from the form; inside one,
		// only the checked fields are. A null API key is stored as an empty string.
		if (!connectOverrideForStore || model.ApiKey_OverrideForStore)
			settings.ApiKey = model.ApiKey ?? string.Empty;
		else
			settings.ApiKey = originalApiKey;

		// The site id and the site URL go through the service's normalizers whenever the form
		// value is used.
		if (!connectOverrideForStore || model.SiteId_OverrideForStore)
			settings.SiteId = MigrationSettingsService.NormalizeSiteId(model.SiteId);
		else
			settings.SiteId = originalSiteId;

		// An unchecked site URL box under a store override keeps the loaded URL. The POST
		// Configure may still replace it afterwards with the URL returned by the connection check.
		if (!connectOverrideForStore || model.SiteUrl_OverrideForStore)
			settings.SiteUrl = MigrationSettingsService.NormalizeSiteUrl(model.SiteUrl);
		else
			settings.SiteUrl = originalSiteUrl;

		// Dropdown ids are cast straight to their enum types, and this method checks no range on
		// them.
		settings.CatalogVersionMode = (CatalogVersionMode)model.CatalogVersionModeId;
		// Each URL prefix is passed to NormalizePrefix together with its default constant from
		// WixMigrationSettings.
		settings.ProductUrlPrefix = MigrationSettingsService.NormalizePrefix(model.ProductUrlPrefix, WixMigrationSettings.DefaultProductUrlPrefix);
		settings.CategoryUrlPrefix = MigrationSettingsService.NormalizePrefix(model.CategoryUrlPrefix, WixMigrationSettings.DefaultCategoryUrlPrefix);
		settings.BlogPostUrlPrefix = MigrationSettingsService.NormalizePrefix(model.BlogPostUrlPrefix, WixMigrationSettings.DefaultBlogPostUrlPrefix);
		// Parallelism, delays and response thresholds are copied as posted; this method enforces
		// no range on them.
		settings.ReadParallelism = model.ReadParallelism;
		settings.RequestDelayMs = model.RequestDelayMs;
		settings.SlowResponseMs = model.SlowResponseMs;
		settings.LimitToTargetStore = model.LimitToTargetStore;
		settings.ImportLocations = model.ImportLocations;
		settings.MatchExistingWarehousesByName = model.MatchExistingWarehousesByName;
		settings.UseAdvancedInventoryPerLocation = model.UseAdvancedInventoryPerLocation;
		// Ids of nopCommerce entities, such as the default warehouse and the parent category, are
		// stored as posted, so each store scope can point to its own.
		settings.DefaultWarehouseId = model.DefaultWarehouseId;
		settings.ImportCategories = model.ImportCategories;
		settings.SkipAllProductsCollection = model.SkipAllProductsCollection;
		settings.ImportHiddenCategories = model.ImportHiddenCategories;
		settings.MatchExistingCategoriesBySlug = model.MatchExistingCategoriesBySlug;
		settings.CategoriesParentCategoryId = model.CategoriesParentCategoryId;
		settings.ImportBrands = model.ImportBrands;
		settings.BrandMode = (BrandMode)model.BrandModeId;
		settings.ImportProducts = model.ImportProducts;
		settings.ProductPublishMode = (ProductPublishMode)model.ProductPublishModeId;
		settings.ImportHiddenProducts = model.ImportHiddenProducts;
		settings.SkipSubscriptionOnlyProducts = model.SkipSubscriptionOnlyProducts;
		settings.MatchExistingProductsBy = (MatchExistingProductsBy)model.MatchExistingProductsById;
		settings.ImportRibbonsAsTags = model.ImportRibbonsAsTags;
		settings.ImportInfoSections = model.ImportInfoSections;
		settings.ModifiersMode = (ModifiersMode)model.ModifiersModeId;
		settings.GenerateShortDescription = model.GenerateShortDescription;
		// Optional text fields are trimmed, and a null becomes an empty string, so the settings
		// never hold null for them.
		settings.ProductSkuForMultiVariant = model.ProductSkuForMultiVariant?.Trim() ?? string.Empty;
		settings.DefaultTaxCategoryId = model.DefaultTaxCategoryId;
		settings.WeightUnit = model.WeightUnit?.Trim() ?? string.Empty;
		settings.UseColorSquaresForSwatches = model.UseColorSquaresForSwatches;
		settings.ImportHostedVideosAsLinks = model.ImportHostedVideosAsLinks;
		settings.AllowBackordersForPreorder = model.AllowBackordersForPreorder;
		settings.SanitizeHtml = model.SanitizeHtml;
		settings.ContentImagesMode = (ContentImagesMode)model.ContentImagesModeId;
		settings.DownloadImages = model.DownloadImages;
		settings.ImageDownloadParallelism = model.ImageDownloadParallelism;
		settings.SkipImagesLargerThanMb = model.SkipImagesLargerThanMb;
		settings.ImportVariantImagesAsCombinationPictures = model.ImportVariantImagesAsCombinationPictures;
		settings.RemoveMissingPictures = model.RemoveMissingPictures;
		settings.ImportInventory = model.ImportInventory;
		settings.OverwriteExisting = model.OverwriteExisting;
		settings.UpdateOnlyChanged = model.UpdateOnlyChanged;
		settings.OverwriteAdminEditableFields = model.OverwriteAdminEditableFields;
		settings.ImportCustomers = model.ImportCustomers;
		settings.ImportMembers = model.ImportMembers;
		settings.ContactsMode = (ContactsMode)model.ContactsModeId;
		settings.PasswordMode = (PasswordMode)model.PasswordModeId;
		// The fixed password is not trimmed, so leading or trailing spaces stay part of it; only a
		// null is replaced by an empty string.
		settings.FixedPassword = model.FixedPassword ?? string.Empty;
		settings.SendPasswordRecoveryOnlyToCustomersWithOrders = model.SendPasswordRecoveryOnlyToCustomersWithOrders;
		settings.ExtraCustomerRoleSystemName = model.ExtraCustomerRoleSystemName?.Trim() ?? string.Empty;
		settings.ImportCustomersWithoutEmail = model.ImportCustomersWithoutEmail;
		settings.AllowInvalidEmails = model.AllowInvalidEmails;
		settings.ImportNewsletterSubscriptions = model.ImportNewsletterSubscriptions;
		settings.ImportContactLabelsAsRoles = model.ImportContactLabelsAsRoles;
		settings.ImportOrders = model.ImportOrders;
		// The order date range is entered in the admin's time zone and stored in UTC; an empty
		// date stays null. Unlike the log filter's "to" date, the "to" date here is converted as
		// entered, without being extended to the end of its day.
		settings.OrdersFromDateUtc = model.OrdersFromDate == null ? null : _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync());
		settings.OrdersToDateUtc = model.OrdersToDate == null ? null : _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync());
		settings.ImportCancelledOrders = model.ImportCancelledOrders;
		settings.ImportPendingOrders = model.ImportPendingOrders;
		settings.ImportArchivedOrders = model.ImportArchivedOrders;
		settings.OrderNumberMode = (OrderNumberMode)model.OrderNumberModeId;
		settings.OrderNumberPrefix = model.OrderNumberPrefix?.Trim() ?? string.Empty;
		settings.PricesIncludeTaxMode = (PricesIncludeTaxMode)model.PricesIncludeTaxModeId;
		settings.UnknownCurrencyMode = (UnknownCurrencyMode)model.UnknownCurrencyModeId;
		settings.PaymentMethodFromWix = model.PaymentMethodFromWix;
		settings.CreateShipmentsFromFulfillments = model.CreateShipmentsFromFulfillments;
		settings.CreateShipmentsForFulfilledOrders = model.CreateShipmentsForFulfilledOrders;
		settings.ImportOrderNotes = model.ImportOrderNotes;
		settings.PlaceholderProductsForDeletedProducts = model.PlaceholderProductsForDeletedProducts;
		settings.AdjustStockOnOrderImport = model.AdjustStockOnOrderImport;
		settings.ImportDiscounts = model.ImportDiscounts;
		settings.ImportExpiredCoupons = model.ImportExpiredCoupons;
		settings.RecordDiscountUsage = model.RecordDiscountUsage;
		settings.ImportDiscountRules = model.ImportDiscountRules;
		settings.ImportGiftCards = model.ImportGiftCards;
		settings.ImportBlogs = model.ImportBlogs;
		settings.BlogLanguageId = model.BlogLanguageId;
		settings.ImportDraftPosts = model.ImportDraftPosts;
		settings.ImportBlogComments = model.ImportBlogComments;
		settings.EmbedCoverImageInBody = model.EmbedCoverImageInBody;
		settings.BlogCategoriesAsTags = model.BlogCategoriesAsTags;
		settings.ImportSitePages = model.ImportSitePages;
		settings.MapPolicyPagesToNopTopics = model.MapPolicyPagesToNopTopics;
		settings.ImportRedirects = model.ImportRedirects;
		settings.ImportWixRedirects = model.ImportWixRedirects;
		settings.MaterializeProductRedirects = model.MaterializeProductRedirects;
		settings.RedirectsEnabled = model.RedirectsEnabled;
		// Any number is stored here; TestPath in the redirect controller treats every value other
		// than 302 as 301 when a redirect has no code of its own.
		settings.RedirectStatusCode = model.RedirectStatusCode;
		settings.RedirectPreserveQueryString = model.RedirectPreserveQueryString;
		settings.FailOnErrorThresholdPercent = model.FailOnErrorThresholdPercent;
		settings.LogMode = (MigrationLogMode)model.LogModeId;
		// StaleAfterMinutes through LogRetentionDays are taken from the form like the rest, but
		// further down they are saved for all stores only.
		settings.StaleAfterMinutes = model.StaleAfterMinutes;
		settings.AutoResumeAfterRestart = model.AutoResumeAfterRestart;
		settings.StagingRetentionDays = model.StagingRetentionDays;
		settings.PasswordRecoveryBatchSize = model.PasswordRecoveryBatchSize;
		settings.LogRetentionDays = model.LogRetentionDays;

		// save per-store overridable scalars (only those set "for store" — others fall back to the "all stores" default)
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
		// The three connection fields share connectOverrideForStore instead of their own flags, so
		// they are written for the store, or removed from it, together. With nopCommerce's setting
		// service, a false flag under a store scope deletes that store's value so the all-stores
		// one applies again. Under scope 0, the value is saved for all stores whatever the flag
		// is.
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, connectOverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SiteId, connectOverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SiteUrl, connectOverrideForStore, storeScope, false);
		// Each remaining field uses its own _OverrideForStore flag. Enum fields use the flag named
		// after the model's id property, such as CatalogVersionModeId_OverrideForStore for
		// CatalogVersionMode.
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CatalogVersionMode, model.CatalogVersionModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductUrlPrefix, model.ProductUrlPrefix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CategoryUrlPrefix, model.CategoryUrlPrefix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BlogPostUrlPrefix, model.BlogPostUrlPrefix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ReadParallelism, model.ReadParallelism_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RequestDelayMs, model.RequestDelayMs_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SlowResponseMs, model.SlowResponseMs_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LimitToTargetStore, model.LimitToTargetStore_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportLocations, model.ImportLocations_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingWarehousesByName, model.MatchExistingWarehousesByName_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseAdvancedInventoryPerLocation, model.UseAdvancedInventoryPerLocation_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultWarehouseId, model.DefaultWarehouseId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCategories, model.ImportCategories_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipAllProductsCollection, model.SkipAllProductsCollection_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportHiddenCategories, model.ImportHiddenCategories_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingCategoriesBySlug, model.MatchExistingCategoriesBySlug_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CategoriesParentCategoryId, model.CategoriesParentCategoryId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportBrands, model.ImportBrands_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BrandMode, model.BrandModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportProducts, model.ImportProducts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductPublishMode, model.ProductPublishModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportHiddenProducts, model.ImportHiddenProducts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipSubscriptionOnlyProducts, model.SkipSubscriptionOnlyProducts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingProductsBy, model.MatchExistingProductsById_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportRibbonsAsTags, model.ImportRibbonsAsTags_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInfoSections, model.ImportInfoSections_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ModifiersMode, model.ModifiersModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GenerateShortDescription, model.GenerateShortDescription_OverrideForStore, storeScope, false);
		// Text fields are saved in their trimmed form, so a store override of spaces alone is
		// stored as an empty value for that store.
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductSkuForMultiVariant, model.ProductSkuForMultiVariant_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultTaxCategoryId, model.DefaultTaxCategoryId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WeightUnit, model.WeightUnit_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseColorSquaresForSwatches, model.UseColorSquaresForSwatches_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportHostedVideosAsLinks, model.ImportHostedVideosAsLinks_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowBackordersForPreorder, model.AllowBackordersForPreorder_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SanitizeHtml, model.SanitizeHtml_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ContentImagesMode, model.ContentImagesModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DownloadImages, model.DownloadImages_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImageDownloadParallelism, model.ImageDownloadParallelism_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipImagesLargerThanMb, model.SkipImagesLargerThanMb_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportVariantImagesAsCombinationPictures, model.ImportVariantImagesAsCombinationPictures_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RemoveMissingPictures, model.RemoveMissingPictures_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInventory, model.ImportInventory_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OverwriteExisting, model.OverwriteExisting_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UpdateOnlyChanged, model.UpdateOnlyChanged_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OverwriteAdminEditableFields, model.OverwriteAdminEditableFields_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomers, model.ImportCustomers_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportMembers, model.ImportMembers_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ContactsMode, model.ContactsModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PasswordMode, model.PasswordModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FixedPassword, model.FixedPassword_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExtraCustomerRoleSystemName, model.ExtraCustomerRoleSystemName_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomersWithoutEmail, model.ImportCustomersWithoutEmail_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowInvalidEmails, model.AllowInvalidEmails_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportNewsletterSubscriptions, model.ImportNewsletterSubscriptions_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportContactLabelsAsRoles, model.ImportContactLabelsAsRoles_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportOrders, model.ImportOrders_OverrideForStore, storeScope, false);
		// The UTC order dates are saved under the override flags of the form's local date fields,
		// since the form has no separate UTC fields.
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrdersFromDateUtc, model.OrdersFromDate_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrdersToDateUtc, model.OrdersToDate_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCancelledOrders, model.ImportCancelledOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportPendingOrders, model.ImportPendingOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportArchivedOrders, model.ImportArchivedOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderNumberMode, model.OrderNumberModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderNumberPrefix, model.OrderNumberPrefix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PricesIncludeTaxMode, model.PricesIncludeTaxModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UnknownCurrencyMode, model.UnknownCurrencyModeId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaymentMethodFromWix, model.PaymentMethodFromWix_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateShipmentsFromFulfillments, model.CreateShipmentsFromFulfillments_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateShipmentsForFulfilledOrders, model.CreateShipmentsForFulfilledOrders_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportOrderNotes, model.ImportOrderNotes_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PlaceholderProductsForDeletedProducts, model.PlaceholderProductsForDeletedProducts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdjustStockOnOrderImport, model.AdjustStockOnOrderImport_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportDiscounts, model.ImportDiscounts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportExpiredCoupons, model.ImportExpiredCoupons_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RecordDiscountUsage, model.RecordDiscountUsage_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportDiscountRules, model.ImportDiscountRules_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportGiftCards, model.ImportGiftCards_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportBlogs, model.ImportBlogs_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BlogLanguageId, model.BlogLanguageId_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportDraftPosts, model.ImportDraftPosts_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportBlogComments, model.ImportBlogComments_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EmbedCoverImageInBody, model.EmbedCoverImageInBody_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BlogCategoriesAsTags, model.BlogCategoriesAsTags_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportSitePages, model.ImportSitePages_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MapPolicyPagesToNopTopics, model.MapPolicyPagesToNopTopics_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportRedirects, model.ImportRedirects_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportWixRedirects, model.ImportWixRedirects_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaterializeProductRedirects, model.MaterializeProductRedirects_OverrideForStore, storeScope, false);
		// RedirectsEnabled and RedirectStatusCode can differ per store. The redirect admin reads
		// them for the current store, or for the store chosen in the path test.
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectsEnabled, model.RedirectsEnabled_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectStatusCode, model.RedirectStatusCode_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectPreserveQueryString, model.RedirectPreserveQueryString_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FailOnErrorThresholdPercent, model.FailOnErrorThresholdPercent_OverrideForStore, storeScope, false);
		await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);
		// These five are saved without a store id, so they always land on the all-stores level
		// whatever scope is active. A store can't override them from this form.
		await _settingService.SaveSettingAsync(settings, x => x.StaleAfterMinutes, clearCacheAfterUpdate: false);
		await _settingService.SaveSettingAsync(settings, x => x.AutoResumeAfterRestart, clearCacheAfterUpdate: false);
		await _settingService.SaveSettingAsync(settings, x => x.StagingRetentionDays, clearCacheAfterUpdate: false);
		await _settingService.SaveSettingAsync(settings, x => x.PasswordRecoveryBatchSize, clearCacheAfterUpdate: false);
		await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, clearCacheAfterUpdate: false);

		// One cache clear after all saves replaces the per-setting clears turned off by the false
		// arguments above. It has to come before the reload, or the reload could return the cached
		// values from before this save.
		await ClearSettingsCacheAsync();

		// reload settings to reflect saved values
		settings = await _migrationSettingsService.LoadAsync(storeScope);

		// show a hint when the Connect sub-group is incomplete while the plugin is enabled
		if (settings.Enabled && !MigrationSettingsService.HasCredentials(settings))
		{
			// The warning text is built by the service from the reloaded settings, so it reflects
			// the values as saved for this scope.
			var notConfiguredMessage = await _migrationSettingsService.GetNotConfiguredMessageAsync(settings);
			_notificationService.WarningNotification(notConfiguredMessage, true);
		}
	}
}

/*
 * Carries the admin configuration form for the migration plugin between the controller and the
 * view, in nopCommerce's multi-store settings pattern. Almost every setting comes as a pair: a
 * value property and a boolean named after it with an "_OverrideForStore" suffix, which the admin
 * views use as the per-store override checkbox when a store scope is active. Every int "...Id" or
 * code value that picks from a fixed set has an "Available..." list of SelectListItem that feeds
 * its dropdown. The constructor only creates these lists empty, so whoever builds the model must
 * fill them before rendering. The last block of booleans only decides which form sections are
 * shown and carries no setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a Wix Migration Toolkit configuration model.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Sets every dropdown source list to an empty collection expression, which for an
    /// IList&lt;SelectListItem&gt; target gives a new List&lt;SelectListItem&gt;. A view can then
    /// enumerate any list without a null check, and the builder can call Add on them directly. A
    /// list left unfilled renders an empty dropdown, so the bound int posts back unchanged or as
    /// its default. The assignments below cover all seventeen Available lists declared in this
    /// record.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableCatalogVersionModes = [];
        AvailableWarehouses = [];
        AvailableBrandModes = [];
        AvailableProductPublishModes = [];
        AvailableMatchExistingProductsBy = [];
        AvailableModifiersModes = [];
        AvailableTaxCategories = [];
        AvailableWeightUnits = [];
        AvailableContentImagesModes = [];
        AvailableContactsModes = [];
        AvailablePasswordModes = [];
        AvailableOrderNumberModes = [];
        AvailablePricesIncludeTaxModes = [];
        AvailableUnknownCurrencyModes = [];
        AvailableLanguages = [];
        AvailableRedirectStatusCodes = [];
        AvailableLogModes = [];
    }

    #endregion

    #region Properties
    /// <summary>
    /// Store whose settings the form is showing, in nopCommerce's store-scope convention. The
    /// override flags below only matter when this names a specific store; for the all-stores scope
    /// the values are edited as shared defaults. It has no display name because it is not shown as
    /// a labeled field.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// Debug display toggle. Its resource key sits under "Settings." with a lowercase segment
    /// rather than the "Fields." prefix used elsewhere, so its label resolves from that exact key.
    /// Like the job-tuning fields near the end, it has no override companion, so it cannot be set
    /// per store through this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Settings.showDebugInfo")]
    public bool ShowDebugInfo { get; set; }

    /// <summary>
    /// Master switch for the plugin, shown with the localized label from the resource key.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.Enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// First of the override companions. It pairs by name with Enabled, and each later
    /// "_OverrideForStore" property follows the same one-to-one pairing with the property it
    /// directly follows. The value itself is stored as usual; this flag only records whether the
    /// chosen store keeps its own copy.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    /// <summary>
    /// Secret credential. DataType.Password makes the default editor render a masked input, and
    /// NoTrim stops nopCommerce's binder from trimming the posted string, so leading or trailing
    /// spaces in the key are kept exactly as typed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ApiKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ApiKey { get; set; }

    public bool ApiKey_OverrideForStore { get; set; }

    /// <summary>
    /// Free-text identifier with no format or required attribute on this model, so any string,
    /// including empty or null, binds as posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteId")]
    public string SiteId { get; set; }

    public bool SiteId_OverrideForStore { get; set; }

    /// <summary>
    /// Site address kept as a plain string; this model does no URL validation or normalization.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteUrl")]
    public string SiteUrl { get; set; }

    public bool SiteUrl_OverrideForStore { get; set; }
    /// <summary>
    /// Selected option of a fixed set, stored as an int. The dropdown posts the chosen
    /// SelectListItem Value as text, which the binder converts to this int, so every Value in the
    /// matching list must be a numeric string or binding fails and records a model-state error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CatalogVersionMode")]
    public int CatalogVersionModeId { get; set; }

    public bool CatalogVersionModeId_OverrideForStore { get; set; }

    /// <summary>
    /// Dropdown source for CatalogVersionModeId. It only carries data for display and is not needed
    /// on post-back for the selected value to bind.
    /// </summary>
    public IList<SelectListItem> AvailableCatalogVersionModes { get; set; }

    /// <summary>
    /// Path segment for product URLs, held as raw text; this model adds no trimming rule beyond the
    /// binder's default.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductUrlPrefix")]
    public string ProductUrlPrefix { get; set; }

    public bool ProductUrlPrefix_OverrideForStore { get; set; }

    /// <summary>
    /// Category counterpart of ProductUrlPrefix, with the same plain-string binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CategoryUrlPrefix")]
    public string CategoryUrlPrefix { get; set; }

    public bool CategoryUrlPrefix_OverrideForStore { get; set; }

    /// <summary>
    /// Blog post counterpart of the two prefix fields above.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogPostUrlPrefix")]
    public string BlogPostUrlPrefix { get; set; }

    public bool BlogPostUrlPrefix_OverrideForStore { get; set; }

    /// <summary>
    /// Tuning number bound as a plain int. Like the other numeric settings in this record, it has
    /// no Range attribute, so zero and negative numbers bind without a model-state error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ReadParallelism")]
    public int ReadParallelism { get; set; }

    public bool ReadParallelism_OverrideForStore { get; set; }

    /// <summary>
    /// Delay setting; like ReadParallelism, this model sets no lower or upper bound.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RequestDelayMs")]
    public int RequestDelayMs { get; set; }

    public bool RequestDelayMs_OverrideForStore { get; set; }

    /// <summary>
    /// Threshold value bound as an int with no range check on this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SlowResponseMs")]
    public int SlowResponseMs { get; set; }

    public bool SlowResponseMs_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LimitToTargetStore")]
    public bool LimitToTargetStore { get; set; }

    public bool LimitToTargetStore_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportLocations")]
    public bool ImportLocations { get; set; }

    public bool ImportLocations_OverrideForStore { get; set; }

    /// <summary>
    /// Matching switch for existing warehouses. It is independent of ImportLocations in this model;
    /// no attribute links the two.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingWarehousesByName")]
    public bool MatchExistingWarehousesByName { get; set; }

    public bool MatchExistingWarehousesByName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UseAdvancedInventoryPerLocation")]
    public bool UseAdvancedInventoryPerLocation { get; set; }

    public bool UseAdvancedInventoryPerLocation_OverrideForStore { get; set; }

    /// <summary>
    /// Warehouse picked from AvailableWarehouses. As with the mode ids, the selected item's Value
    /// must parse as an int.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DefaultWarehouseId")]
    public int DefaultWarehouseId { get; set; }

    public bool DefaultWarehouseId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableWarehouses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCategories")]
    public bool ImportCategories { get; set; }

    public bool ImportCategories_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipAllProductsCollection")]
    public bool SkipAllProductsCollection { get; set; }

    public bool SkipAllProductsCollection_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHiddenCategories")]
    public bool ImportHiddenCategories { get; set; }

    public bool ImportHiddenCategories_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingCategoriesBySlug")]
    public bool MatchExistingCategoriesBySlug { get; set; }

    public bool MatchExistingCategoriesBySlug_OverrideForStore { get; set; }

    /// <summary>
    /// Parent category given as a raw id. Unlike the other id fields it has no Available list in
    /// this record, so nothing here limits it to an existing category.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CategoriesParentCategoryId")]
    public int CategoriesParentCategoryId { get; set; }

    public bool CategoriesParentCategoryId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBrands")]
    public bool ImportBrands { get; set; }

    public bool ImportBrands_OverrideForStore { get; set; }

    /// <summary>
    /// Brand handling option, chosen from AvailableBrandModes and bound as an int.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BrandMode")]
    public int BrandModeId { get; set; }

    public bool BrandModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableBrandModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportProducts")]
    public bool ImportProducts { get; set; }

    public bool ImportProducts_OverrideForStore { get; set; }

    /// <summary>
    /// Publish behaviour option, chosen from AvailableProductPublishModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductPublishMode")]
    public int ProductPublishModeId { get; set; }

    public bool ProductPublishModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableProductPublishModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHiddenProducts")]
    public bool ImportHiddenProducts { get; set; }

    public bool ImportHiddenProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipSubscriptionOnlyProducts")]
    public bool SkipSubscriptionOnlyProducts { get; set; }

    public bool SkipSubscriptionOnlyProducts_OverrideForStore { get; set; }

    /// <summary>
    /// Matching rule chosen from AvailableMatchExistingProductsBy. Note the property adds an "Id"
    /// suffix while its resource key does not.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MatchExistingProductsBy")]
    public int MatchExistingProductsById { get; set; }

    public bool MatchExistingProductsById_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableMatchExistingProductsBy { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportRibbonsAsTags")]
    public bool ImportRibbonsAsTags { get; set; }

    public bool ImportRibbonsAsTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportInfoSections")]
    public bool ImportInfoSections { get; set; }

    public bool ImportInfoSections_OverrideForStore { get; set; }

    /// <summary>
    /// Option chosen from AvailableModifiersModes, bound as an int like the other mode ids.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ModifiersMode")]
    public int ModifiersModeId { get; set; }

    public bool ModifiersModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableModifiersModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.GenerateShortDescription")]
    public bool GenerateShortDescription { get; set; }

    public bool GenerateShortDescription_OverrideForStore { get; set; }

    /// <summary>
    /// Text value rather than an id or switch, so it binds straight from the posted string.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ProductSkuForMultiVariant")]
    public string ProductSkuForMultiVariant { get; set; }

    public bool ProductSkuForMultiVariant_OverrideForStore { get; set; }

    /// <summary>
    /// Tax category picked from AvailableTaxCategories; the selected Value must be numeric to bind.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DefaultTaxCategoryId")]
    public int DefaultTaxCategoryId { get; set; }

    public bool DefaultTaxCategoryId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableTaxCategories { get; set; }

    /// <summary>
    /// Unlike the mode fields, this selection is a string. The selected SelectListItem Value binds
    /// as-is, so the list's Values and this property share the same text form and no numeric
    /// conversion happens.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.WeightUnit")]
    public string WeightUnit { get; set; }

    public bool WeightUnit_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableWeightUnits { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UseColorSquaresForSwatches")]
    public bool UseColorSquaresForSwatches { get; set; }

    public bool UseColorSquaresForSwatches_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportHostedVideosAsLinks")]
    public bool ImportHostedVideosAsLinks { get; set; }

    public bool ImportHostedVideosAsLinks_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AllowBackordersForPreorder")]
    public bool AllowBackordersForPreorder { get; set; }

    public bool AllowBackordersForPreorder_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SanitizeHtml")]
    public bool SanitizeHtml { get; set; }

    public bool SanitizeHtml_OverrideForStore { get; set; }

    /// <summary>
    /// Option chosen from AvailableContentImagesModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ContentImagesMode")]
    public int ContentImagesModeId { get; set; }

    public bool ContentImagesModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableContentImagesModes { get; set; }

    /// <summary>
    /// Image download switch. It is independent of the parallelism and size fields below in this
    /// model; those still bind when it is off.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.DownloadImages")]
    public bool DownloadImages { get; set; }

    public bool DownloadImages_OverrideForStore { get; set; }

    /// <summary>
    /// Parallelism for downloads, an int with no range check here, so zero or negative posts are
    /// accepted by binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImageDownloadParallelism")]
    public int ImageDownloadParallelism { get; set; }

    public bool ImageDownloadParallelism_OverrideForStore { get; set; }

    /// <summary>
    /// Size limit as a whole number; fractional input fails int binding and adds a model-state
    /// error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SkipImagesLargerThanMb")]
    public int SkipImagesLargerThanMb { get; set; }

    public bool SkipImagesLargerThanMb_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportVariantImagesAsCombinationPictures")]
    public bool ImportVariantImagesAsCombinationPictures { get; set; }

    public bool ImportVariantImagesAsCombinationPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RemoveMissingPictures")]
    public bool RemoveMissingPictures { get; set; }

    public bool RemoveMissingPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportInventory")]
    public bool ImportInventory { get; set; }

    public bool ImportInventory_OverrideForStore { get; set; }

    /// <summary>
    /// This switch and the next two are separate booleans; the model does not force any combination
    /// of them.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OverwriteExisting")]
    public bool OverwriteExisting { get; set; }

    public bool OverwriteExisting_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UpdateOnlyChanged")]
    public bool UpdateOnlyChanged { get; set; }

    public bool UpdateOnlyChanged_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OverwriteAdminEditableFields")]
    public bool OverwriteAdminEditableFields { get; set; }

    public bool OverwriteAdminEditableFields_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCustomers")]
    public bool ImportCustomers { get; set; }

    public bool ImportCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportMembers")]
    public bool ImportMembers { get; set; }

    public bool ImportMembers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ContactsMode")]
    public int ContactsModeId { get; set; }

    public bool ContactsModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableContactsModes { get; set; }

    /// <summary>
    /// Option chosen from AvailablePasswordModes. FixedPassword below is always bound, whatever
    /// option is picked here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PasswordMode")]
    public int PasswordModeId { get; set; }

    public bool PasswordModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailablePasswordModes { get; set; }

    /// <summary>
    /// Same masking and no-trim handling as ApiKey, so spaces in the password survive binding
    /// exactly.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.FixedPassword")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string FixedPassword { get; set; }

    public bool FixedPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SendPasswordRecoveryOnlyToCustomersWithOrders")]
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }

    public bool SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Role given by its system name as free text, not picked from a list, so this model does not
    /// check that such a role exists.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ExtraCustomerRoleSystemName")]
    public string ExtraCustomerRoleSystemName { get; set; }

    public bool ExtraCustomerRoleSystemName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCustomersWithoutEmail")]
    public bool ImportCustomersWithoutEmail { get; set; }

    public bool ImportCustomersWithoutEmail_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AllowInvalidEmails")]
    public bool AllowInvalidEmails { get; set; }

    public bool AllowInvalidEmails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportNewsletterSubscriptions")]
    public bool ImportNewsletterSubscriptions { get; set; }

    public bool ImportNewsletterSubscriptions_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportContactLabelsAsRoles")]
    public bool ImportContactLabelsAsRoles { get; set; }

    public bool ImportContactLabelsAsRoles_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    public bool ImportOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Optional start of an order date range. Being nullable, an empty input binds as null instead
    /// of failing, and the DateTimeNullable UI hint selects the matching editor template. The
    /// resource key says UTC; this model does no time-zone conversion itself.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersFromDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersFromDate { get; set; }

    public bool OrdersFromDate_OverrideForStore { get; set; }

    /// <summary>
    /// Optional end of the range, bound the same way as OrdersFromDate. The model does not check
    /// that it falls after the start.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersToDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersToDate { get; set; }

    public bool OrdersToDate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportCancelledOrders")]
    public bool ImportCancelledOrders { get; set; }

    public bool ImportCancelledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportPendingOrders")]
    public bool ImportPendingOrders { get; set; }

    public bool ImportPendingOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportArchivedOrders")]
    public bool ImportArchivedOrders { get; set; }

    public bool ImportArchivedOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Option chosen from AvailableOrderNumberModes. OrderNumberPrefix below binds whatever option
    /// is chosen.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrderNumberMode")]
    public int OrderNumberModeId { get; set; }

    public bool OrderNumberModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableOrderNumberModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrderNumberPrefix")]
    public string OrderNumberPrefix { get; set; }

    public bool OrderNumberPrefix_OverrideForStore { get; set; }

    /// <summary>
    /// Option chosen from AvailablePricesIncludeTaxModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PricesIncludeTaxMode")]
    public int PricesIncludeTaxModeId { get; set; }

    public bool PricesIncludeTaxModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailablePricesIncludeTaxModes { get; set; }

    /// <summary>
    /// Option chosen from AvailableUnknownCurrencyModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.UnknownCurrencyMode")]
    public int UnknownCurrencyModeId { get; set; }

    public bool UnknownCurrencyModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableUnknownCurrencyModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PaymentMethodFromWix")]
    public bool PaymentMethodFromWix { get; set; }

    public bool PaymentMethodFromWix_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CreateShipmentsFromFulfillments")]
    public bool CreateShipmentsFromFulfillments { get; set; }

    public bool CreateShipmentsFromFulfillments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.CreateShipmentsForFulfilledOrders")]
    public bool CreateShipmentsForFulfilledOrders { get; set; }

    public bool CreateShipmentsForFulfilledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportOrderNotes")]
    public bool ImportOrderNotes { get; set; }

    public bool ImportOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PlaceholderProductsForDeletedProducts")]
    public bool PlaceholderProductsForDeletedProducts { get; set; }

    public bool PlaceholderProductsForDeletedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AdjustStockOnOrderImport")]
    public bool AdjustStockOnOrderImport { get; set; }

    public bool AdjustStockOnOrderImport_OverrideForStore { get; set; }
    /// <summary>
    /// Start of the discount settings, each again paired with an override flag.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDiscounts")]
    public bool ImportDiscounts { get; set; }

    public bool ImportDiscounts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportExpiredCoupons")]
    public bool ImportExpiredCoupons { get; set; }

    public bool ImportExpiredCoupons_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RecordDiscountUsage")]
    public bool RecordDiscountUsage { get; set; }

    public bool RecordDiscountUsage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDiscountRules")]
    public bool ImportDiscountRules { get; set; }

    public bool ImportDiscountRules_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportGiftCards")]
    public bool ImportGiftCards { get; set; }

    public bool ImportGiftCards_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBlogs")]
    public bool ImportBlogs { get; set; }

    public bool ImportBlogs_OverrideForStore { get; set; }

    /// <summary>
    /// Language picked from AvailableLanguages. The selected Value must parse as an int language
    /// id.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogLanguageId")]
    public int BlogLanguageId { get; set; }

    public bool BlogLanguageId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportDraftPosts")]
    public bool ImportDraftPosts { get; set; }

    public bool ImportDraftPosts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportBlogComments")]
    public bool ImportBlogComments { get; set; }

    public bool ImportBlogComments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.EmbedCoverImageInBody")]
    public bool EmbedCoverImageInBody { get; set; }

    public bool EmbedCoverImageInBody_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.BlogCategoriesAsTags")]
    public bool BlogCategoriesAsTags { get; set; }

    public bool BlogCategoriesAsTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportSitePages")]
    public bool ImportSitePages { get; set; }

    public bool ImportSitePages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MapPolicyPagesToNopTopics")]
    public bool MapPolicyPagesToNopTopics { get; set; }

    public bool MapPolicyPagesToNopTopics_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportRedirects")]
    public bool ImportRedirects { get; set; }

    public bool ImportRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.ImportWixRedirects")]
    public bool ImportWixRedirects { get; set; }

    public bool ImportWixRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.MaterializeProductRedirects")]
    public bool MaterializeProductRedirects { get; set; }

    public bool MaterializeProductRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectsEnabled")]
    public bool RedirectsEnabled { get; set; }

    public bool RedirectsEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Holds the HTTP status code number itself rather than an option id. It is picked from
    /// AvailableRedirectStatusCodes, so those items' Values must be the numeric codes as text.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectStatusCode")]
    public int RedirectStatusCode { get; set; }

    public bool RedirectStatusCode_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableRedirectStatusCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.RedirectPreserveQueryString")]
    public bool RedirectPreserveQueryString { get; set; }

    public bool RedirectPreserveQueryString_OverrideForStore { get; set; }

    /// <summary>
    /// Percentage bound as an int; this model itself places no 0 to 100 limit on it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.FailOnErrorThresholdPercent")]
    public int FailOnErrorThresholdPercent { get; set; }

    public bool FailOnErrorThresholdPercent_OverrideForStore { get; set; }

    /// <summary>
    /// Logging option chosen from AvailableLogModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LogMode")]
    public int LogModeId { get; set; }

    public bool LogModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// This and the four settings after it have no override companion, so through this model they
    /// can only be edited as one value, not per store.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.StaleAfterMinutes")]
    public int StaleAfterMinutes { get; set; }

    /// <summary>
    /// Restart behaviour switch, also without per-store override.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.AutoResumeAfterRestart")]
    public bool AutoResumeAfterRestart { get; set; }

    /// <summary>
    /// Retention period as a whole number with no range check here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.StagingRetentionDays")]
    public int StagingRetentionDays { get; set; }

    /// <summary>
    /// Batch size bound as an int; a zero or negative post still binds.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.PasswordRecoveryBatchSize")]
    public int PasswordRecoveryBatchSize { get; set; }

    /// <summary>
    /// Retention period for logs, bound like StagingRetentionDays.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Status flag with no display name or override, so it is not an editable labeled field.
    /// </summary>
    public bool IsConfigured { get; set; }

    /// <summary>
    /// Nested model for connection details. It is not created in the constructor, so it stays null
    /// until assigned and views must allow for that.
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }

    // render control
    public bool HideConnectionBlock { get; set; }

    /// <summary>
    /// These Hide flags only control which sections render. None has a display name or override
    /// companion, and none is tied to a stored plugin setting in this record.
    /// </summary>
    public bool HideCatalogBlock { get; set; }

    /// <summary>
    /// Hides the customer section when true.
    /// </summary>
    public bool HideCustomersBlock { get; set; }

    /// <summary>
    /// Hides the orders section when true.
    /// </summary>
    public bool HideOrdersBlock { get; set; }

    /// <summary>
    /// Hides the content section when true.
    /// </summary>
    public bool HideContentBlock { get; set; }

    /// <summary>
    /// Hides the job section when true.
    /// </summary>
    public bool HideJobBlock { get; set; }

    /// <summary>
    /// Hides the debug section when true, separately from ShowDebugInfo.
    /// </summary>
    public bool HideDebugBlock { get; set; }

    #endregion
}

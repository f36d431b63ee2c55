/*
 * An admin controller for the plugin's settings page. PrepareListsAsync fills a ConfigurationModel
 * with dropdown options: enum-based lists, plus warehouse, tax category, language, weight unit and
 * redirect code lists. SaveDebugSettingsAsync stores the debug flag through
 * MigrationSettingsService, and LogMessageAsync reads that same flag to decide whether a message
 * reaches the log. ClearSettingsCacheAsync drops both nopCommerce's setting caches and the
 * plugin's connection and redirect cache entries. The log file actions report their outcome
 * through notifications and then redirect to the Settings action.
 */
using System.Linq;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers
{
    public partial class WixMigrationSettingsController : BaseAdminController
    {
        #region Fields

        #region Logger

        /// <summary>
        /// Used both for debug messages in LogMessageAsync and for clearing and reading the log
        /// file in the Configure actions.
        /// </summary>
        protected readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Nop
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILanguageService _languageService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly ISettingService _settingService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IStoreContext _storeContext;
        protected readonly ITaxCategoryService _taxCategoryService;
        protected readonly IWarehouseService _warehouseService;
        protected readonly IWorkContext _workContext;
        #endregion

        #region Services

        protected readonly MigrationSettingsService _migrationSettingsService;

        #endregion

        #region Some additional models

        protected ConnectionInfoModel _checkedConnection = null;

        #endregion

        #endregion

        #region Ctor

        /// <summary>
        /// Every dependency is injected by the container; the constructor only stores the instances
        /// and does no work.
        /// </summary>
        public WixMigrationSettingsController(

            #region Logger

            ZENDATRALogger zendatraLogger,

            #endregion

            #region Nop
            IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            ITaxCategoryService taxCategoryService,
            IWarehouseService warehouseService,
            IWorkContext workContext,
            #endregion

            #region Services

            MigrationSettingsService migrationSettingsService)

            #endregion
        {
            #region Logger

            _zendatraLogger = zendatraLogger;

            #endregion

            #region Nop

            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _taxCategoryService = taxCategoryService;
            _warehouseService = warehouseService;
            _workContext = workContext;

            #endregion

            #region Services

            _migrationSettingsService = migrationSettingsService;

            #endregion
        }

        #endregion

        #region Methods

        #region Helpers

        #region Logging

        /// <summary>
        /// The settings are loaded again on each call instead of caching the flag in the
        /// controller, so the current stored value of showDebugInfo decides. When it is false, the
        /// message is silently dropped.
        /// </summary>
        protected async Task LogMessageAsync(string message)
        {
            //Debug mode disabled, leave
            if (!(await _migrationSettingsService.LoadAsync()).showDebugInfo)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion

        #region Settings

        /// <summary>
        /// Clears the settings cache in a Nop shop
        /// </summary>
        protected async Task ClearSettingsCacheAsync()
        {
            #region Nop cache - copy from Nop.Services/Configuration/SettingService.cs#ClearCache

            // Both nopCommerce caches are cleared, the setting service's own cache and the
            // all-settings dictionary key, so that later setting reads do not return stale cached
            // values.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(Nop.Services.Configuration.NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            #endregion

            #region Plugin cache

            // Removes every cache key that starts with the plugin's connection or redirect prefix,
            // so those entries are rebuilt on next use.
            await _staticCacheManager.RemoveByPrefixAsync(WixMigrationDefaults.ConnectionCachePrefix);
            await _staticCacheManager.RemoveByPrefixAsync(WixMigrationDefaults.RedirectCachePrefix);

            #endregion
        }

        /// <summary>
        /// The argument only fixes TEnum, so any member works. ToSelectListAsync(false) builds one
        /// item per enum value without marking the passed value as selected. Each item is then
        /// copied into a new SelectListItem with only its Text and Value.
        /// </summary>
        protected static async Task<IList<SelectListItem>> ToListAsync<TEnum>(TEnum value) where TEnum : struct
            => (await value.ToSelectListAsync(false)).Select(item =>
            {
                return new SelectListItem(item.Text, item.Value);
            }).ToList();

        /// <summary>
        /// The enum lists come first, then the data-driven lists. Each data-driven list starts with
        /// a localized sentinel entry before the real records are appended.
        /// </summary>
        protected async Task PrepareListsAsync(ConfigurationModel model, int storeScope)
        {
            // Each enum member passed here is just a type token. For example,
            // CatalogVersionMode.Auto yields an option for every CatalogVersionMode value, not
            // just Auto.
            model.AvailableCatalogVersionModes = await ToListAsync(CatalogVersionMode.Auto);
            model.AvailableBrandModes = await ToListAsync(BrandMode.Manufacturer);
            model.AvailableProductPublishModes = await ToListAsync(ProductPublishMode.AsInWix);
            model.AvailableMatchExistingProductsBy = await ToListAsync(MatchExistingProductsBy.None);
            model.AvailableModifiersModes = await ToListAsync(ModifiersMode.ProductAttributes);
            model.AvailableContentImagesModes = await ToListAsync(ContentImagesMode.Download);
            model.AvailableContactsModes = await ToListAsync(ContactsMode.Customers);
            model.AvailablePasswordModes = await ToListAsync(PasswordMode.RandomPasswordNoEmail);
            model.AvailableOrderNumberModes = await ToListAsync(OrderNumberMode.WixNumber);
            model.AvailablePricesIncludeTaxModes = await ToListAsync(PricesIncludeTaxMode.Auto);
            model.AvailableUnknownCurrencyModes = await ToListAsync(UnknownCurrencyMode.UsePrimaryRate1);
            model.AvailableLogModes = await ToListAsync(MigrationLogMode.All);

            // The localized "none" entry uses the value "0". It is followed by one entry per
            // warehouse, with the warehouse Id as its string value.
            model.AvailableWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportStock.Value.None"), "0"));
            foreach (var warehouse in await _warehouseService.GetAllWarehousesAsync())
                model.AvailableWarehouses.Add(new SelectListItem(warehouse.Name, warehouse.Id.ToString()));

            // Same pattern as warehouses: a localized "none" entry with value "0", then one entry
            // per tax category keyed by its Id.
            model.AvailableTaxCategories.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.TaxCategory.Value.None"), "0"));
            foreach (var taxCategory in await _taxCategoryService.GetAllTaxCategoriesAsync())
                model.AvailableTaxCategories.Add(new SelectListItem(taxCategory.Name, taxCategory.Id.ToString()));

            // The localized "zero" entry carries an empty-string value, unlike the "0" sentinels
            // above. The kg and lb entries use literal, unlocalized text as both label and value.
            model.AvailableWeightUnits.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportWeightUnits.Value.Zero"), string.Empty));
            model.AvailableWeightUnits.Add(new SelectListItem("kg", "kg"));
            model.AvailableWeightUnits.Add(new SelectListItem("lb", "lb"));

            model.AvailableLanguages.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.DefaultLanguage.Value.Auto"), "0"));
            // Passing true includes hidden (unpublished) languages as well. The first entry, with
            // value "0", is the localized "auto" choice.
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
                model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));

            // Only 301 and 302 are offered. The value is the status code as a string, and the
            // label comes from a localized resource.
            model.AvailableRedirectStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.301"), "301"));
            model.AvailableRedirectStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.302"), "302"));
        }

        /// <summary>
        /// This follows a load, modify, save pattern. Every other migration setting is written back
        /// exactly as loaded, and only showDebugInfo is taken from the posted model.
        /// </summary>
        protected async Task SaveDebugSettingsAsync(ConfigurationModel model)
        {
            var settings = await _migrationSettingsService.LoadAsync();

            #region Debug

            settings.showDebugInfo = model.ShowDebugInfo;

            #endregion

            await _migrationSettingsService.SaveAsync(settings);
        }

        #endregion

        #endregion

        #region Configure

        /// <summary>
        /// Requires the manage-plugins permission and returns whatever the Settings action
        /// produces, so both routes show the same page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Configure()
        {
            return await Settings();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ClearLogFile()
        {
            // The logger reports failure through its returned string. A null or empty result is
            // treated as success; anything else is formatted into the localized error message.
            var error = await _zendatraLogger.ClearLogFileAsync();

            if (string.IsNullOrEmpty(error))
               _notificationService.SuccessNotification( await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.ClearLogFile.Successfully"));
            else
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.ClearLogFile.Error"), error));

            // Redirecting after the POST shows the notification on the settings page, and a
            // browser refresh does not repeat the clear.
            return RedirectToAction(nameof(Settings));
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> GetLogFile()
        {
            // The tuple is checked by bytes first. Any non-null byte array is served even if an
            // error string is also present.
            var (fileBytes, error) = await _zendatraLogger.ReadAllBytesAsync();

            if (fileBytes != null)
            {
                // The file is sent as text/plain, and the logger's file name is used as the
                // download name.
                return File(fileBytes, MimeTypes.TextPlain, _zendatraLogger.GetFileName());
            }

            // No bytes and no error text yields a generic warning. Otherwise, the error text is
            // inserted into the localized message with string.Format.
            if (string.IsNullOrEmpty(error))
                _notificationService.WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.DownloadLogFile.UnknownError"));
            else
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Notification.DownloadLogFile.Error"), error));

            // Every failure path returns to the settings page, where the queued notification is
            // displayed.
            return RedirectToAction(nameof(Settings));
        }

        #endregion

        #endregion
    }
}

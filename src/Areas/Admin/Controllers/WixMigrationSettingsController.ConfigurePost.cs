using System.Linq.Expressions;

using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

public partial class WixMigrationSettingsController : BaseAdminController
{
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        await SaveDebugSettingsAsync(model);

        if (!ModelState.IsValid)
            return await Configure();

        await SaveSettingsAsync(model);

        var targetStoreId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var availableSettings = await _migrationSettingsService.LoadAsync(targetStoreId);

        var migrationSettingsService = _migrationSettingsService;

        var currentSettings = availableSettings;

        var targetStoreId2 = await _migrationSettingsService.GetTargetStoreIdAsync(targetStoreId);

        _checkedConnection = await migrationSettingsService.CheckConnectionAsync(currentSettings,
            targetStoreId2, HttpContext.RequestAborted);

        if (_checkedConnection.Success)
        {
            if (_checkedConnection.SiteUrlFilled)
            {
                var overrideForStore = targetStoreId > 0
                    && (await _settingService.SettingExistsAsync(availableSettings,
                            (WixMigrationSettings s) => s.ApiKey, targetStoreId)
                        || await _settingService.SettingExistsAsync(availableSettings,
                            (WixMigrationSettings s) => s.SiteId, targetStoreId));

                var fallbackSettings = overrideForStore
                    ? availableSettings
                    : await _migrationSettingsService.LoadAsync();

                fallbackSettings.SiteUrl =
                    MigrationSettingsService.NormalizeSiteUrl(_checkedConnection.SiteUrl);

                if (overrideForStore)
                    await _settingService.SaveSettingOverridablePerStoreAsync(fallbackSettings,
                        (WixMigrationSettings s) => s.SiteUrl, true, targetStoreId);
                else
                    await _settingService.SaveSettingAsync(fallbackSettings, (WixMigrationSettings s) => s.SiteUrl);

                await ClearSettingsCacheAsync();
            }

            _notificationService.SuccessNotification(
                string.Format(
                    await _localizationService
                        .GetResourceAsync(
                            "MelveVo.WixMigrationToolkit.Notifications.Success.WixSiteConnectionReceived"),
                    _checkedConnection.SiteName, _checkedConnection.SiteId), true);
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync(
                    "MelveVo.WixMigrationToolkit.Notifications.Error.CouldNotGetConnectionInformation"),
                _checkedConnection.Error), true);
        }

        return await Configure();
    }
}

/*
 * Handles the post of the settings page. It saves the debug flag, and then, only if the form
 * validates, all other settings. It then checks the Wix connection with the stored settings of the
 * active store scope. A successful check that returns a site URL writes that URL back, normalized,
 * to the same level as the credentials it used. The outcome is reported as a notification, and the
 * page is rendered again by the GET Configure.
 */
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
        // The debug flag is saved before validation, so it is kept even when the rest of the form
        // is rejected.
        await SaveDebugSettingsAsync(model);

        if (!ModelState.IsValid)
            return await Configure();

        await SaveSettingsAsync(model);

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var settings = await _migrationSettingsService.LoadAsync(storeScope);

        var targetStoreId = await _migrationSettingsService.GetTargetStoreIdAsync(storeScope);

        // The check runs with the settings just saved and with the request's abort token, so a
        // request cancelled by the browser cancels the call. Its result is kept in the
        // _checkedConnection field.
        _checkedConnection = await _migrationSettingsService.CheckConnectionAsync(settings,
            targetStoreId, HttpContext.RequestAborted);

        if (_checkedConnection.Success)
        {
            if (_checkedConnection.SiteUrlFilled)
            {
                // The site URL is stored for the store only when that store has its own API key or
                // site id. For the all-stores scope (0), or for a store using the shared
                // credentials, it goes to the all-stores settings.
                var overrideForStore = storeScope > 0
                    && (await _settingService.SettingExistsAsync(settings,
                            (WixMigrationSettings s) => s.ApiKey, storeScope)
                        || await _settingService.SettingExistsAsync(settings,
                            (WixMigrationSettings s) => s.SiteId, storeScope));

                var siteUrlSettings = overrideForStore
                    ? settings
                    : await _migrationSettingsService.LoadAsync();

                siteUrlSettings.SiteUrl =
                    MigrationSettingsService.NormalizeSiteUrl(_checkedConnection.SiteUrl);

                if (overrideForStore)
                    await _settingService.SaveSettingOverridablePerStoreAsync(siteUrlSettings,
                        (WixMigrationSettings s) => s.SiteUrl, true, storeScope);
                else
                    await _settingService.SaveSettingAsync(siteUrlSettings, (WixMigrationSettings s) => s.SiteUrl);

                // The settings cache is cleared so later loads see the new site URL.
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
            // The error text from the check is put into the localized message, so the admin sees
            // why no connection information came back.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync(
                    "MelveVo.WixMigrationToolkit.Notifications.Error.CouldNotGetConnectionInformation"),
                _checkedConnection.Error), true);
        }

        return await Configure();
    }
}

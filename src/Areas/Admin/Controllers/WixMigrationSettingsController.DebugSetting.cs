/*
 * Saves only the debug-info switch of the settings page. The POST action Settings loads the
 * settings, sets showDebugInfo from the form, saves that one value and clears the settings cache
 * so the next load sees it.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Data;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers
{
    public partial class WixMigrationSettingsController : BaseAdminController
    {

        [HttpPost]
        public async Task Settings(ConfigurationModel model)
        {
            var wixToolkitSettings = await _migrationSettingsService.LoadAsync();
            wixToolkitSettings.showDebugInfo = model.ShowDebugInfo;
            // SaveSettingAsync is called without a store id, so the switch is stored once for all
            // stores, whatever scope the page is showing.
            await _settingService.SaveSettingAsync(wixToolkitSettings, x => x.showDebugInfo);                        
            await ClearSettingsCacheAsync();
        }                                        
    }
}

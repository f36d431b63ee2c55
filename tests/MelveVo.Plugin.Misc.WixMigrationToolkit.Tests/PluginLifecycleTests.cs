/*
 * Checks the plugin's install, reinstall, uninstall and update paths against a started test host
 * whose database is SQLite. Each test opens its own scope on the shared HostFixture. Every class
 * in the host collection shares that fixture and its database, so a test that removes the plugin
 * puts it back in a finally block. Later tests then still find the settings, schedule task, locale
 * resources and fwx_ tables installed. Install state is read from the plugin descriptor, and
 * tables are read from a raw sqlite_master query.
 */
using System.Net;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using NopHost;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

[Collection(HostCollection.Name)]
public class PluginLifecycleTests
{
    private readonly HostFixture _host;

    public PluginLifecycleTests(HostFixture host)
    {
        _host = host;
        _host.Services.GetRequiredService<NopDataProvider>();
    }

    /// <summary>
    /// The six tables the plugin creates. They are compared as a sorted sequence against the query
    /// below, so their order here does not matter.
    /// </summary>
    private static readonly string[] PluginTables =
        ["fwx_MigrationRun", "fwx_MigrationStep", "fwx_MigrationStaging", "fwx_MigrationMap", "fwx_MigrationRedirect", "fwx_MigrationLog"];

    /// <summary>
    /// Reads table names straight from the SQLite catalog rather than through a repository, so the
    /// check still works after uninstall, when the plugin's tables are gone. The connection is
    /// disposed when the query returns.
    /// </summary>
    private static async Task<List<string>> GetPluginTablesAsync(IServiceProvider services)
    {
        await using var db = services.GetRequiredService<NopDataProvider>().CreateConnection();
        return await db.QueryToListAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'fwx_%' ORDER BY name");
    }

    /// <summary>
    /// Resolves the descriptor by system name; the tests read its Installed flag and, for the
    /// update test, rewrite its InstalledVersion.
    /// </summary>
    private static async Task<PluginDescriptor> GetDescriptorAsync(IServiceProvider services) =>
        await services.GetRequiredService<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginInfo.SystemName);

    [Fact]
    public async Task HostStartInstallsSettingsTaskResourcesAndTables()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;

        // Host start alone must have installed the plugin: default settings (version 100,
        // redirects answering 301), the watchdog task, the field resources and every table.
        Assert.True((await GetDescriptorAsync(services)).Installed);
        var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<WixMigrationSettings>();
        Assert.Equal(100, settings.Version);
        Assert.Equal(301, settings.RedirectStatusCode);
        Assert.NotNull(await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type));
        Assert.Equal("Site ID", await services.GetRequiredService<ILocalizationService>()
            .GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteId"));
        // Both sides are sorted by name, so an extra or missing table fails the sequence
        // comparison.
        Assert.Equal(PluginTables.Order(), await GetPluginTablesAsync(services));
    }

    [Fact]
    public async Task InstallOnAnInstalledPluginKeepsItsSettings()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var settingService = services.GetRequiredService<ISettingService>();
        // Stores a non-default site id so the install pass below can be shown not to reset
        // existing settings to defaults.
        var settings = await settingService.LoadSettingAsync<WixMigrationSettings>();
        settings.SiteId = "7f1c2d3e-0000-4000-8000-000000000001";
        await settingService.SaveSettingAsync(settings, s => s.SiteId);

        // Runs the same install-or-update pass the host runs at start, with the plugin already
        // installed.
        await services.GetRequiredService<PluginManager>().InstallOrUpdateAllAsync();

        Assert.Equal(settings.SiteId, (await settingService.LoadSettingAsync<WixMigrationSettings>()).SiteId);
    }

    [Fact]
    public async Task FrontPageUninstallRemovesSettingsTaskResourcesAttributesAndTablesAndInstallBringsThemBack()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var attributes = services.GetRequiredService<IRepository<GenericAttribute>>();
        // One attribute under the plugin's key and one under a foreign key on the same customer;
        // uninstall must delete only the first.
        await attributes.InsertAsync(new GenericAttribute { Key = WixMigrationDefaults.PasswordRecoveryPendingAttribute, KeyGroup = nameof(Customer), EntityId = 1, Value = "1" });
        await attributes.InsertAsync(new GenericAttribute { Key = "OtherPluginKey", KeyGroup = nameof(Customer), EntityId = 1, Value = "1" });
        // Redirects are not followed, so the Location header of the uninstall response can be
        // read.
        var client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var plugin = "/plugins/" + PluginInfo.SystemName;
        // The front page offers an uninstall form while the plugin is installed and an install
        // form after removal; the form actions are asserted in both states.
        Assert.Contains($"action=\"{plugin}/uninstall\"", await client.GetStringAsync("/"));

        // A successful uninstall post answers with a redirect back to the front page.
        Assert.Equal("/", (await client.PostAsync(plugin + "/uninstall", null)).Headers.Location?.OriginalString);
        // Everything after uninstall runs under try, so the finally block reinstalls the plugin
        // even when an assertion fails.
        try
        {
            Assert.False((await GetDescriptorAsync(services)).Installed);
            // Store id 0 is the all-stores scope the settings were saved under.
            Assert.False(await services.GetRequiredService<ISettingService>()
                .SettingExistsAsync(new WixMigrationSettings(), s => s.RedirectStatusCode, 0));
            Assert.Null(await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type));
            var resourceKey = WixMigrationDefaults.ResourcePrefix + "Dashboard.Started";
            // A missing resource comes back as its own key, so equality with the key shows the
            // resource row was deleted.
            Assert.Equal(resourceKey, await services.GetRequiredService<ILocalizationService>().GetResourceAsync(resourceKey));
            Assert.Equal(["OtherPluginKey"], attributes.Table.Select(a => a.Key).ToList());
            Assert.Empty(await GetPluginTablesAsync(services));
            Assert.Contains($"action=\"{plugin}/install\"", await client.GetStringAsync("/"));

            //a restart keeps the plugin uninstalled
            await services.GetRequiredService<PluginManager>().InstallOrUpdateAllAsync(firstStart: false);
            Assert.False((await GetDescriptorAsync(services)).Installed);
        }
        finally
        {
            // Deletes every generic attribute, which also clears the foreign key inserted above,
            // before the plugin is reinstalled over HTTP.
            await attributes.DeleteAsync(a => true);
            await client.PostAsync(plugin + "/install", null);
        }

        // Reinstalling through the front page recreates all six tables, serves the configure page
        // and switches the form back to uninstall.
        Assert.Equal(PluginTables.Order(), await GetPluginTablesAsync(services));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Admin/WixMigrationSettings/Configure")).StatusCode);
        Assert.Contains($"action=\"{plugin}/uninstall\"", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task UpdateRaisesVersionAndRestoresTaskAndResources()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<WixMigrationSettings>();
        // The settings version and the descriptor's installed version are both rolled back, and
        // the task and field resources deleted, so the update has something to restore.
        settings.Version = 90;
        await settingService.SaveSettingAsync(settings, s => s.Version);
        var taskService = services.GetRequiredService<IScheduleTaskService>();
        await taskService.DeleteTaskAsync(await taskService.GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type));
        var localizationService = services.GetRequiredService<ILocalizationService>();
        await localizationService.DeleteLocaleResourcesAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.");
        var descriptor = await GetDescriptorAsync(services);
        descriptor.InstalledVersion = "0.90";

        // Only UpdateAsync runs, not install, so the restored task and resources come from the
        // update path.
        await services.GetRequiredService<PluginManager>().UpdateAsync(descriptor);

        // The settings version is raised back to the value a fresh install writes.
        Assert.Equal(100, (await settingService.LoadSettingAsync<WixMigrationSettings>()).Version);
        Assert.NotNull(await taskService.GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type));
        Assert.Equal("Site ID", await localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.SiteId"));
    }
}

/*
 * Tests the migration services directly, each test resolving them from its own scope of the shared
 * host: the run lifecycle, staging batches, the entity map, the log, the settings and the
 * dimension conversion. Since the database is shared, tests use their own run ids such as 9001 and
 * 9002 or unique keys, so their counts are not thrown off by other rows. The settings test saves a
 * per-store override and removes it again in finally, so other tests keep seeing the default.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

[Collection(HostCollection.Name)]
public class MigrationServicesTests
{
    private readonly HostFixture _host;

    public MigrationServicesTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Builds a minimal Categories-step staging row with an empty JSON object; parentKey links a
    /// child row such as a category-product to its parent's key.
    /// </summary>
    private static MigrationStaging Row(int runId, WixEntityType type, string key, string parentKey = null) => new()
    {
        RunId = runId,
        StepType = MigrationStepType.Categories,
        EntityType = type,
        SourceKey = key,
        ParentKey = parentKey,
        Json = "{}"
    };

    [Fact]
    public async Task RunLifeGoesFromCreationThroughRequestsToCancellationAndDeletion()
    {
        await using var scope = _host.CreateScope();
        var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();

        // The run is created with Categories and Orders only, so HasStep is true for Orders and
        // false for Brands.
        var run = await runService.CreateRunAsync(1, "site", "https://example.com", MigrationRunMode.Import,
            [MigrationStepType.Categories, MigrationStepType.Orders], "{}", 1);
        Assert.True(MigrationRunService.HasStep(run, MigrationStepType.Orders));
        Assert.False(MigrationRunService.HasStep(run, MigrationStepType.Brands));

        // A second call for the same run and step returns the existing step rather than a new one.
        var step = await runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Categories);
        Assert.Equal(step.Id, (await runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Categories)).Id);

        // Only pause is requested, so the returned tuple has true in its second element and false
        // in its first.
        await runService.SetRequestsAsync(run.Id, pause: true);
        Assert.Equal((false, true), await runService.GetRequestsAsync(run.Id));

        // With the heartbeat ten minutes old, the run counts as stale against a three-minute limit
        // but not against a thirty-minute one.
        run.Status = MigrationRunStatus.Running;
        run.HeartbeatUtc = DateTime.UtcNow.AddMinutes(-10);
        await runService.UpdateRunAsync(run);
        Assert.True(MigrationRunService.IsStale(run, TimeSpan.FromMinutes(3)));
        Assert.False(MigrationRunService.IsStale(run, TimeSpan.FromMinutes(30)));
        // The status query accepts several statuses and returns runs in any of them.
        Assert.Contains(await runService.GetRunsByStatusAsync(MigrationRunStatus.Paused, MigrationRunStatus.Running), item => item.Id == run.Id);

        // MarkCancelledAsync works by id, so the run is read again to see the new status.
        await runService.MarkCancelledAsync(run.Id);
        run = await runService.GetRunByIdAsync(run.Id);
        Assert.Equal(MigrationRunStatus.Cancelled, run.Status);
        Assert.True(MigrationRunService.IsFinal(run));

        // Deleting the run also removes its steps.
        await runService.DeleteRunAsync(run);
        Assert.Null(await runService.GetRunByIdAsync(run.Id));
        Assert.Empty(await runService.GetStepsAsync(run.Id));
    }

    [Fact]
    public async Task StagingBatchesResetsAndKeyPurges()
    {
        await using var scope = _host.CreateScope();
        var stagingService = scope.ServiceProvider.GetRequiredService<MigrationStagingService>();
        const int runId = 9001;
        // Two Category rows "a" and "b", plus a CategoryProduct row "a/1" whose parent is "a".
        await stagingService.InsertBatchAsync([Row(runId, WixEntityType.Category, "a"), Row(runId, WixEntityType.Category, "b"),
            Row(runId, WixEntityType.CategoryProduct, "a/1", "a")]);

        // Paging is by id: after id 0 with size 1 only "a" comes back, and after a's id only "b",
        // since the entity filter leaves out the CategoryProduct row.
        var first = await stagingService.GetPendingBatchAsync(runId, MigrationStepType.Categories, [WixEntityType.Category], 0, 1);
        Assert.Equal("a", Assert.Single(first).SourceKey);
        var next = await stagingService.GetPendingBatchAsync(runId, MigrationStepType.Categories, [WixEntityType.Category], first[0].Id, 10);
        Assert.Equal("b", Assert.Single(next).SourceKey);

        // A Failed row no longer counts as pending; ResetFailedAsync returns the number reset (1)
        // and makes it pending again.
        next[0].Status = StagingStatus.Failed;
        await stagingService.UpdateAsync(next);
        Assert.Empty(await stagingService.GetPendingBatchAsync(runId, MigrationStepType.Categories, [WixEntityType.Category], first[0].Id, 10));
        Assert.Equal(1, await stagingService.ResetFailedAsync(runId, MigrationStepType.Categories));
        Assert.Single(await stagingService.GetPendingBatchAsync(runId, MigrationStepType.Categories, [WixEntityType.Category], first[0].Id, 10));

        // Deleting key "a" removes 2 rows, the row "a" and its child "a/1", leaving "b" as the
        // single Category row, which DeleteByRunAsync then removes.
        Assert.Equal(2, await stagingService.DeleteByKeysAsync(runId, [MigrationStepType.Categories], ["a"]));
        Assert.Equal(1, await stagingService.CountAsync(runId, MigrationStepType.Categories, [WixEntityType.Category]));
        Assert.Equal(1, await stagingService.DeleteByRunAsync(runId));
    }

    [Fact]
    public async Task MapSavesUpdatesAndFindsBySlugPathAndRun()
    {
        await using var scope = _host.CreateScope();
        var mapService = scope.ServiceProvider.GetRequiredService<MigrationMapService>();
        // The same store and key are saved twice, so the second call updates the row to Nop id 11
        // and run 502 while CreatedByRunId stays 501; store 2 gets its own row.
        await mapService.SaveAsync(1, WixEntityType.Category, "category:c1", "Category", 10, 501, true, "Shoes", sourcePath: "/category/shoes");
        await mapService.SaveAsync(1, WixEntityType.Category, "category:c1", "Category", 11, 502, true, "Shoes");
        await mapService.SaveAsync(2, WixEntityType.Category, "category:c1", "Category", 20, 503);

        // A service instance from another scope, so the assertions see what was stored and not
        // state held by the first instance.
        await using var other = _host.CreateScope();
        var fresh = other.ServiceProvider.GetRequiredService<MigrationMapService>();
        var map = await fresh.GetAsync(1, "category:c1");
        Assert.Equal((11, 502, 501), (map.NopEntityId, map.RunId, map.CreatedByRunId));
        Assert.Equal(20, await fresh.GetNopIdAsync(2, "category:c1"));
        // An unknown key gives 0, not an exception.
        Assert.Equal(0, await fresh.GetNopIdAsync(1, "category:none"));
        // The slug "shoes" still finds the row, but the path from the first save is gone after the
        // second save, which gave none.
        Assert.Equal(map.Id, (await fresh.GetBySlugAsync(1, WixEntityType.Category, "shoes")).Id);
        Assert.Null(await fresh.GetByPathAsync(1, "/category/shoes"));
        // Undo matches the run that last wrote the row (502), not the run that created it (501).
        Assert.Equal(map.Id, Assert.Single(await fresh.GetForUndoAsync(502, 1, [WixEntityType.Category], 0, 10)).Id);
        Assert.Empty(await fresh.GetForUndoAsync(501, 1, [WixEntityType.Category], 0, 10));

        // Even after a preload, the deleted row is no longer returned.
        await fresh.PreloadAsync(1, WixEntityType.Category);
        await fresh.DeleteAsync([map.Id]);
        Assert.Null(await fresh.GetAsync(1, "category:c1"));
    }

    [Fact]
    public async Task LogKeepsWhatTheLogModeLetsThroughAndRanksErrors()
    {
        await using var scope = _host.CreateScope();
        var logService = scope.ServiceProvider.GetRequiredService<MigrationLogService>();
        // WarningsAndErrors drops the Info line and keeps the rest.
        var settings = new WixMigrationSettings { LogMode = MigrationLogMode.WarningsAndErrors };
        const int runId = 9002;
        await logService.LogAsync(settings, runId, MigrationStepType.Orders, MigrationLogLevel.Info, "info");
        await logService.LogAsync(settings, runId, MigrationStepType.Orders, MigrationLogLevel.Warning, "warning");
        foreach (var message in new[] { "timeout", "timeout", "bad sku" })
            await logService.LogAsync(settings, runId, MigrationStepType.Orders, MigrationLogLevel.Error, message);
        // ErrorsOnly drops this warning, so "dropped" never reaches the log.
        await logService.LogAsync(new WixMigrationSettings { LogMode = MigrationLogMode.ErrorsOnly }, runId, null, MigrationLogLevel.Warning, "dropped");

        // The messages are sorted before comparing, so the order GetLastAsync returns them in does
        // not matter.
        Assert.Equal(["bad sku", "timeout", "timeout", "warning"], (await logService.GetLastAsync(runId, 10)).Select(log => log.Message).Order());
        // Errors are grouped by message and ranked by count: "timeout" 2, then "bad sku" 1.
        Assert.Equal([("timeout", 2), ("bad sku", 1)], await logService.GetTopErrorsAsync(runId));
    }

    [Fact]
    public async Task SettingsRoundTripPerStoreAndThroughTheOptionsSnapshot()
    {
        await using var scope = _host.CreateScope();
        var settingsService = scope.ServiceProvider.GetRequiredService<MigrationSettingsService>();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var storeId = (await scope.ServiceProvider.GetRequiredService<IStoreService>().GetAllStoresAsync())[0].Id;
        var settings = await settingsService.LoadAsync(storeId);
        settings.OrderNumberPrefix = "W-";
        // The override is saved for this store only.
        await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.OrderNumberPrefix, true, storeId);
        try
        {
            Assert.Equal("W-", (await settingsService.LoadAsync(storeId)).OrderNumberPrefix);
            // Without a store id the store override is not applied and the prefix stays empty.
            Assert.Equal(string.Empty, (await settingsService.LoadAsync()).OrderNumberPrefix);

            var stored = await settingsService.LoadAsync();
            // UndoRunId is added to the options JSON, which FromOptionsJson still applies on top
            // of the stored settings; the W- prefix wins, while stored itself stays unchanged.
            var options = Newtonsoft.Json.Linq.JObject.Parse(MigrationSettingsService.ToOptionsJson(settings));
            options["UndoRunId"] = 5;
            var runSettings = MigrationSettingsService.FromOptionsJson(options.ToString(), stored);
            Assert.Equal("W-", runSettings.OrderNumberPrefix);
            Assert.Equal(string.Empty, stored.OrderNumberPrefix);
            // Text that is not valid JSON falls back to the stored values.
            Assert.Equal(stored.RedirectStatusCode, MigrationSettingsService.FromOptionsJson("not json", stored).RedirectStatusCode);
        }
        finally
        {
            // Passing false removes the store override again.
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.OrderNumberPrefix, false, storeId);
        }
    }

    [Fact]
    public void SettingsNormaliseSiteIdUrlAndPrefixes()
    {
        // Trims the value, strips the braces and lower-cases the GUID.
        Assert.Equal("7f1c2d3e-0000-4000-8000-000000000001", MigrationSettingsService.NormalizeSiteId(" {7F1C2D3E-0000-4000-8000-000000000001} "));
        Assert.False(MigrationSettingsService.IsGuid(MigrationSettingsService.NormalizeSiteId("my-site")));
        Assert.Equal("https://shop.example.com", MigrationSettingsService.NormalizeSiteUrl(" shop.example.com/ "));
        Assert.Equal(string.Empty, MigrationSettingsService.NormalizeSiteUrl(null));
        // Strips the slashes and lower-cases "/Shop/" to "shop"; a blank value falls back to the
        // default "product-page".
        Assert.Equal("shop", MigrationSettingsService.NormalizePrefix("/Shop/", WixMigrationSettings.DefaultProductUrlPrefix));
        Assert.Equal("product-page", MigrationSettingsService.NormalizePrefix(" ", WixMigrationSettings.DefaultProductUrlPrefix));
        // A SiteId of only whitespace counts as missing even with an API key.
        Assert.False(MigrationSettingsService.HasCredentials(new WixMigrationSettings { ApiKey = "key", SiteId = " " }));
    }

    [Fact]
    public async Task DimensionsConvertOntoAStockBaseDimension()
    {
        await using var scope = _host.CreateScope();
        var dimensions = scope.ServiceProvider.GetRequiredService<IRepository<MeasureDimension>>();
        // Inches have ratio 1 and are made the base dimension below; meters get 0.0254.
        var inches = new MeasureDimension { SystemKeyword = "inches", Ratio = 1m };
        await dimensions.InsertAsync(inches);
        await dimensions.InsertAsync(new MeasureDimension { SystemKeyword = "meters", Ratio = 0.0254m });

        var helper = new DimensionHelper(scope.ServiceProvider.GetRequiredService<IMeasureService>(), new MeasureSettings { BaseDimensionId = inches.Id });
        // No feet row is inserted and the keyword is upper case, yet 1 foot comes back as 12 base
        // inches with the flag true.
        Assert.Equal((12m, true), await helper.ToBaseDimensionAsync(1, "FEET"));
    }
}

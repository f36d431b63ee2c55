/*
 * Tests the job machinery around the migrators. It covers the engine's error threshold and step
 * order, the site step's currency check, undo summaries, how the container builds controllers and
 * the watchdog, logging when a run fails to start, staging clear, password recovery mails, and the
 * watchdog's stale-run and retention handling. CreateRunAsync builds a run in a given status with
 * one staging row, so the clear and watchdog tests can count staging per run. SiteStep and
 * SiteSettings replace the Wix site read, so the engine and the site migrator run without reaching
 * Wix.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using NopHost;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

[Collection(HostCollection.Name)]
public class JobsTests
{
    private readonly HostFixture _host;

    public JobsTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Creates a Categories import run for store 1, sets its status and finish time, and stages one
    /// row whose source key is unique per run.
    /// </summary>
    private static async Task<MigrationRun> CreateRunAsync(IServiceProvider services, MigrationRunStatus status, DateTime? finishedOnUtc = null)
    {
        var runService = services.GetRequiredService<MigrationRunService>();
        var run = await runService.CreateRunAsync(1, "site", null, MigrationRunMode.Import, [MigrationStepType.Categories], "{}", 1);
        // CreateRunAsync takes neither a status nor a finish time, so both are set afterwards and
        // saved with UpdateRunAsync.
        run.Status = status;
        run.FinishedOnUtc = finishedOnUtc;
        await runService.UpdateRunAsync(run);
        await services.GetRequiredService<MigrationStagingService>().InsertBatchAsync([new MigrationStaging
        {
            RunId = run.Id, StepType = MigrationStepType.Categories, EntityType = WixEntityType.Category, SourceKey = "k" + run.Id, Json = "{}"
        }]);
        return run;
    }

    /// <summary>The site step, with the Wix site read left out</summary>
    private sealed class SiteStep(MigrationServices services, ICurrencyService currencyService) : SiteMigrator(services, currencyService)
    {
        /// <summary>
        /// Ends extraction straight away without reading the site, so the engine can get past the
        /// site step.
        /// </summary>
        public override Task ExtractAsync(MigrationContext context) => EndExtractAsync(context, 1);
    }

    /// <summary>The settings service, answering the Wix site read with the given site</summary>
    private sealed class SiteSettings(WixSiteInfo site, CurrencySettings currencySettings, ICurrencyService currencyService, ILocalizationService localizationService,
        ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreService storeService)
        : MigrationSettingsService(currencySettings, currencyService, localizationService, settingService, staticCacheManager, storeService)
    {
        /// <summary>
        /// Ignores the settings and the token and always returns the site it was built with.
        /// </summary>
        public override Task<WixSiteInfo> GetSiteInfoAsync(WixMigrationSettings settings, CancellationToken cancellationToken) => Task.FromResult(site);
    }

    /// <summary>Builds the engine with the given migrators built as the harness builds them</summary>
    private static MigrationEngine CreateEngine(MigratorHarness h, params IEntityMigrator[] migrators) =>
        ActivatorUtilities.CreateInstance<MigrationEngine>(h.Services, (IEnumerable<IEntityMigrator>)[h.Create<SiteStep>(), .. migrators]);

    [Fact]
    public async Task StepPastTheErrorThresholdEndsTheRunWithErrorsAndSkipsTheLaterSteps()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Customers);
        var runs = h.Get<MigrationRunService>();
        // A fresh two-step run is created so the engine has a later step it can leave untouched.
        var run = await runs.CreateRunAsync(h.Context.StoreId, "site", null, MigrationRunMode.Import,
            [MigrationStepType.Customers, MigrationStepType.GiftCards], h.Context.Run.OptionsJson, 1);
        h.Context.Run = run;
        h.Context.Step = await runs.GetOrCreateStepAsync(run.Id, MigrationStepType.Customers);
        // Exactly the minimum processed count is staged, and each row is the unparseable "{", so
        // every processed row fails and the threshold check applies.
        for (var i = 0; i < WixMigrationDefaults.ErrorThresholdMinimumProcessed; i++)
            await h.StageAsync(WixEntityType.Member, "broken" + i, "{");
        // The step is saved before the engine starts, so the engine reads the step as set up here.
        await runs.UpdateStepAsync(h.Context.Step);

        await CreateEngine(h, h.Create<CustomerMigrator>(), h.Create<GiftCardMigrator>()).RunAsync(run.Id, CancellationToken.None);

        // The failing Customers step ends the run CompletedWithErrors, with Failed equal to the
        // number of rows staged. GiftCards stays Pending because the engine stops after that step.
        Assert.Equal(MigrationRunStatus.CompletedWithErrors, (await runs.GetRunByIdAsync(run.Id)).Status);
        var steps = (await runs.GetStepsAsync(run.Id)).ToDictionary(step => step.StepType);
        Assert.Equal((MigrationStepStatus.CompletedWithErrors, WixMigrationDefaults.ErrorThresholdMinimumProcessed),
            (steps[MigrationStepType.Customers].Status, steps[MigrationStepType.Customers].Failed));
        Assert.Equal(MigrationStepStatus.Pending, steps[MigrationStepType.GiftCards].Status);
    }

    [Fact]
    public async Task SiteStepFailsWhenTheSiteCurrencyIsUnknownInFailStepMode()
    {
        // FailStep mode turns an unknown site currency into a step failure instead of another
        // outcome.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Orders, settings => settings.UnknownCurrencyMode = UnknownCurrencyMode.FailStep);
        h.Context.Step = await h.Get<MigrationRunService>().GetOrCreateStepAsync(h.Context.Run.Id, MigrationStepType.Site);
        var site = new WixSiteInfo { SiteName = "Shop", CurrencyCode = "XTS", CatalogVersion = WixCatalogVersion.V3 };
        // CreateServices swaps in SiteSettings, so the migrator's site read returns the site built
        // above.
        var migrator = ActivatorUtilities.CreateInstance<SiteMigrator>(h.Services,
            h.CreateServices(settingsService: ActivatorUtilities.CreateInstance<SiteSettings>(h.Services, site)));

        // The failure surfaces as an InvalidOperationException whose message names the currency
        // code.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => migrator.ExtractAsync(h.Context));
        Assert.Contains("XTS", exception.Message);
    }

    [Fact]
    public async Task UndoRunSummaryCarriesTheDeletedOrders()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Orders);
        var order = new Order { OrderGuid = Guid.NewGuid(), StoreId = h.Context.StoreId, CreatedOnUtc = DateTime.UtcNow };
        await h.Get<IRepository<Order>>().InsertAsync(order);
        // The order is inserted directly and mapped as plugin-created under the harness run, which
        // makes it eligible for undo.
        await h.Get<MigrationMapService>().SaveAsync(h.Context.StoreId, WixEntityType.Order, WixKey.For(nameof(WixEntityType.Order), "o" + order.Id),
            nameof(Order), order.Id, h.Context.Run.Id, createdByPlugin: true);
        var runs = h.Get<MigrationRunService>();
        // The options JSON names the run to undo under UndoRunIdKey.
        var undo = await runs.CreateRunAsync(h.Context.StoreId, "site", null, MigrationRunMode.Undo, [MigrationStepType.Undo],
            $$"""{"{{MigrationUndoOptions.UndoRunIdKey}}":{{h.Context.Run.Id}}}""", 1);

        await CreateEngine(h).RunAsync(undo.Id, CancellationToken.None);

        // The summary reports a Completed status and one deleted order. The order row still exists
        // afterwards, with its Deleted flag set.
        var summary = System.Text.Json.Nodes.JsonNode.Parse((await runs.GetRunByIdAsync(undo.Id)).SummaryJson);
        Assert.Equal((MigrationRunStatus.Completed.ToString(), 1), ((string)summary["status"], (int)summary["undoDeletedOrders"]));
        Assert.True((await h.Get<IRepository<Order>>().GetByIdAsync(order.Id)).Deleted);
    }

    [Fact]
    public async Task HostBuildsTheControllersTheRedirectServiceAndTheWatchdog()
    {
        await using var scope = _host.CreateScope();
        // Every type in the plugin assembly whose name ends in Controller must be constructible
        // from the host's container.
        foreach (var controller in typeof(WixMigrationRunController).Assembly.GetTypes().Where(type => type.Name.EndsWith("Controller")))
            Assert.NotNull(ActivatorUtilities.CreateInstance(scope.ServiceProvider, controller));
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<MigrationRedirectService>());

        // The watchdog schedule task row must exist, and its type string must resolve through
        // ScheduleTaskRunner to MigrationWatchdogTask.
        var task = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(WixMigrationDefaults.WatchdogTask.Type);
        Assert.IsType<MigrationWatchdogTask>(ActivatorUtilities.CreateInstance(scope.ServiceProvider, ScheduleTaskRunner.FindTaskType(task.Type)));
    }

    [Fact]
    public async Task StartedRunFailsWithTheWixClientConstructionErrorOnly()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var run = await services.GetRequiredService<MigrationRunService>().CreateRunAsync(1, "site", null, MigrationRunMode.Import,
            [MigrationStepType.Categories], "{}", 1);

        // TryStartAsync returns false, and the failure is written to the log after the call has
        // already returned.
        Assert.False(await services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));

        var logs = services.GetRequiredService<IRepository<Log>>();
        // Polls up to 50 times at 100 ms, about 5 seconds, until the log entry for this run
        // appears.
        for (var wait = 0; wait < 50 && !logs.Table.Any(log => log.ShortMessage.Contains($"run {run.Id} ended unexpectedly")); wait++)
            await Task.Delay(100);
        // Exactly one such entry must exist, its full message must name WixRestClient, and the run
        // stays in Created.
        var error = Assert.Single(logs.Table.ToList(), log => log.ShortMessage.Contains($"run {run.Id} ended unexpectedly"));
        Assert.Contains(nameof(WixRestClient), error.FullMessage);
        Assert.Equal(MigrationRunStatus.Created, (await services.GetRequiredService<MigrationRunService>().GetRunByIdAsync(run.Id)).Status);
    }

    [Fact]
    public async Task ClearDeletesStagingOfFinishedRunsAndKeepsResumableOnes()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var finished = await CreateRunAsync(services, MigrationRunStatus.Completed, DateTime.UtcNow);
        var paused = await CreateRunAsync(services, MigrationRunStatus.Paused);
        var clearRun = await services.GetRequiredService<MigrationRunService>().CreateRunAsync(1, "site", null, MigrationRunMode.Clear, [MigrationStepType.Clear], "{}", 1);
        // The context has no step; ClearAsync sets one and completes it.
        var context = new MigrationContext { Run = clearRun, Settings = new WixMigrationSettings() };

        Assert.True(await services.GetRequiredService<MigrationClearService>().ClearAsync(context));

        var staging = services.GetRequiredService<MigrationStagingService>();
        // Staging is deleted for the finished run but kept for the paused run, which could still
        // resume.
        Assert.Equal(0, await staging.CountAsync(finished.Id));
        Assert.Equal(1, await staging.CountAsync(paused.Id));
        Assert.Equal(MigrationStepStatus.Completed, context.Step.Status);
    }

    [Fact]
    public async Task PasswordRecoverySendsQueuedMailsAndEmptiesTheQueue()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var customers = services.GetRequiredService<IRepository<Customer>>();
        var active = new Customer { CustomerGuid = Guid.NewGuid(), Email = "jane@example.com", Active = true, CreatedOnUtc = DateTime.UtcNow };
        var deleted = new Customer { CustomerGuid = Guid.NewGuid(), Email = "gone@example.com", Active = true, Deleted = true, CreatedOnUtc = DateTime.UtcNow };
        await customers.InsertAsync(active);
        await customers.InsertAsync(deleted);
        var attributes = services.GetRequiredService<IGenericAttributeService>();
        // Both customers get the pending attribute. The deleted one is there to check that it gets
        // no mail.
        await attributes.SaveAttributeAsync(active, WixMigrationDefaults.PasswordRecoveryPendingAttribute, 7);
        await attributes.SaveAttributeAsync(deleted, WixMigrationDefaults.PasswordRecoveryPendingAttribute, 7);

        await services.GetRequiredService<PasswordRecoveryService>().SendPendingAsync(10);

        var mails = services.GetRequiredService<IRepository<QueuedEmail>>().Table;
        // Only the active customer is mailed. A sent timestamp is saved for that customer, and the
        // pending attribute is removed for both.
        Assert.Single(mails.Where(mail => mail.To == "jane@example.com").ToList());
        Assert.Empty(mails.Where(mail => mail.To == "gone@example.com").ToList());
        Assert.NotNull(await attributes.GetAttributeAsync<DateTime?>(active, WixMigrationDefaults.PasswordRecoverySentAttribute));
        Assert.Empty(services.GetRequiredService<IRepository<GenericAttribute>>().Table
            .Where(attribute => attribute.Key == WixMigrationDefaults.PasswordRecoveryPendingAttribute).ToList());
    }

    [Fact]
    public async Task WatchdogMarksStaleRunsInterruptedAndPurgesPastRetention()
    {
        await using var scope = _host.CreateScope();
        var services = scope.ServiceProvider;
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<WixMigrationSettings>();
        // Auto-resume is turned off so the watchdog marks the stale run Interrupted instead of
        // resuming it. The finally block restores it because the setting persists in the shared
        // host.
        settings.AutoResumeAfterRestart = false;
        await settingService.SaveSettingAsync(settings, s => s.AutoResumeAfterRestart);
        try
        {
            var stale = await CreateRunAsync(services, MigrationRunStatus.Running);
            // A heartbeat an hour old makes this Running run stale to the watchdog.
            stale.HeartbeatUtc = DateTime.UtcNow.AddHours(-1);
            await services.GetRequiredService<MigrationRunService>().UpdateRunAsync(stale);
            // This run finished one day beyond the staging retention window, so its staging should
            // be purged.
            var old = await CreateRunAsync(services, MigrationRunStatus.Completed, DateTime.UtcNow.AddDays(-settings.StagingRetentionDays - 1));
            var recent = await CreateRunAsync(services, MigrationRunStatus.Completed, DateTime.UtcNow);
            var logs = services.GetRequiredService<IRepository<MigrationLog>>();
            // This log is one day older than the log retention window; the recent one must
            // survive.
            await logs.InsertAsync(new MigrationLog { RunId = old.Id, Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays - 1) });
            await logs.InsertAsync(new MigrationLog { RunId = recent.Id, Message = "recent", CreatedOnUtc = DateTime.UtcNow });

            await ActivatorUtilities.CreateInstance<MigrationWatchdogTask>(services).ExecuteAsync();

            var runs = services.GetRequiredService<MigrationRunService>();
            Assert.Equal(MigrationRunStatus.Interrupted, (await runs.GetRunByIdAsync(stale.Id)).Status);
            var staging = services.GetRequiredService<MigrationStagingService>();
            Assert.Equal((0, 1), (await staging.CountAsync(old.Id), await staging.CountAsync(recent.Id)));
            Assert.Equal(["recent"], logs.Table.Where(log => log.RunId == old.Id || log.RunId == recent.Id).Select(log => log.Message).ToList());
            // The Log table must have no entry mentioning the watchdog after the task has run.
            Assert.DoesNotContain(services.GetRequiredService<IRepository<Log>>().Table.ToList(), log => log.ShortMessage.Contains("watchdog"));
        }
        finally
        {
            settings.AutoResumeAfterRestart = true;
            await settingService.SaveSettingAsync(settings, s => s.AutoResumeAfterRestart);
        }
    }
}

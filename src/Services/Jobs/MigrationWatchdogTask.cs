/*
 * Scheduled maintenance that runs only while the plugin is installed and does three passes in a
 * fixed order: it marks stalled runs as interrupted and may restart one, sends a batch of pending
 * password-recovery messages, and removes expired logs and staging rows. The settings are loaded
 * once and shared by all three passes. Each pass has its own try/catch, so a failure is written to
 * the system log and the later passes still run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Core.Domain.Logging;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

public class MigrationWatchdogTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly PasswordRecoveryService _passwordRecoveryService;

    public MigrationWatchdogTask(ILogger logger,
        IPluginService pluginService,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        PasswordRecoveryService passwordRecoveryService)
    {
        _logger = logger;
        _pluginService = pluginService;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _passwordRecoveryService = passwordRecoveryService;
    }

    /// <summary>
    /// Works in two phases: first it demotes stale Running runs to Interrupted, then, if allowed,
    /// it tries to restart an Interrupted run.
    /// </summary>
    protected async Task ResumeInterruptedRunsAsync(WixMigrationSettings settings)
    {
        var jobRunning = await _jobRunner.IsRunningAsync();
        // The stale window is kept between 1 and 60 minutes, so a setting of 0 becomes 1 minute
        // and 90 becomes 60.
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
        {
            // A run is left alone if it is not stale or if the runner is executing it. It is also
            // left alone when the runner reports busy but CurrentRunId is 0, so in that case no
            // run is demoted.
            if (!MigrationRunService.IsStale(run, staleAfter) || _jobRunner.CurrentRunId == run.Id || (jobRunning && _jobRunner.CurrentRunId == 0))
                continue;

            run.Status = MigrationRunStatus.Interrupted;
            run.LastError = WixMigrationMessages.ProcessInterrupted;
            await _runService.UpdateRunAsync(run);
            await _logService.LogAsync(settings, run.Id, (MigrationStepType?)run.CurrentStepTypeId, MigrationLogLevel.Warning, run.LastError);
        }

        // jobRunning was read before the demotion loop, so a busy runner blocks any restart in
        // this pass.
        if (!settings.AutoResumeAfterRestart || jobRunning)
            return;

        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Interrupted))
        {
            // Each run is checked against its own store's settings, and runs whose store has the
            // plugin disabled are skipped.
            if (!(await _settingsService.LoadAsync(run.StoreId)).Enabled)
                continue;

            // The method returns after the first successful start, so at most one run is resumed
            // per execution. A failed start moves on to the next candidate.
            if (await _jobRunner.TryStartAsync(run.Id))
            {
                await _logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info, WixMigrationMessages.RunResumed);
                return;
            }
        }
    }

    protected async Task DeleteOldDataAsync(WixMigrationSettings settings)
    {
        // A value of 0 or less keeps all logs. With 30, logs older than 30 days before now (UTC)
        // are deleted.
        if (settings.LogRetentionDays > 0)
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));

        if (settings.StagingRetentionDays <= 0)
            return;

        var oldRuns = await _runService.GetFinishedRunsAsync(DateTime.UtcNow.AddDays(-settings.StagingRetentionDays));
        foreach (var run in oldRuns)
        {
            // Counting first skips the delete call for finished runs that have no staging rows
            // left.
            if (await _stagingService.CountAsync(run.Id) > 0)
                await _stagingService.DeleteByRunAsync(run.Id);
        }
    }

    public async Task ExecuteAsync()
    {
        // A missing descriptor gives null, which also fails the != true test, so the task does
        // nothing.
        if ((await _pluginService.GetPluginDescriptorBySystemNameAsync<Nop.Services.Plugins.IPlugin>(PluginInfo.SystemName))?.Installed != true)
            return;

        var settings = await _settingsService.LoadAsync();
        try { await ResumeInterruptedRunsAsync(settings); }
        catch (Exception ex) { await _logger.ErrorAsync(WixMigrationDefaults.SystemName + WixMigrationMessages.WatchdogResumeFailed + ex.Message, ex); }

        // The batch size is clamped to between 1 and 10000 messages per execution.
        try { await _passwordRecoveryService.SendPendingAsync(Math.Clamp(settings.PasswordRecoveryBatchSize, 1, 10000)); }
        catch (Exception ex) { await _logger.ErrorAsync(WixMigrationDefaults.SystemName + WixMigrationMessages.WatchdogPasswordRecoveryFailed + ex.Message, ex); }

        try { await DeleteOldDataAsync(settings); }
        catch (Exception ex) { await _logger.ErrorAsync(WixMigrationDefaults.SystemName + WixMigrationMessages.WatchdogRetentionFailed + ex.Message, ex); }
    }
}

/*
 * Deletes the staging rows left by the store's finished runs, other than the current run, and
 * records the progress on the current run's Clear step. The step is loaded or created and marked
 * as loading. The number of runs to clear is saved before any deletion, so progress can be read
 * against it. Each run is then cleared in turn, and a failure is logged without stopping the loop.
 * At the end the step gets a final status and a summary, which is also logged.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// The work of a Clear run: deletes the staging rows that the store's finished runs left behind
/// </summary>
public class MigrationClearService
{
    #region Fields

    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationStagingService _stagingService;

    #endregion

    #region Ctor

    public MigrationClearService(MigrationLogService logService,
        MigrationRunService runService,
        MigrationStagingService stagingService)
    {
        _logService = logService;
        _runService = runService;
        _stagingService = stagingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Deletes the staging rows of every finished run of the store; a run that can still resume keeps them.
    /// Returns whether every run was cleared.
    /// </summary>
    public virtual async Task<bool> ClearAsync(MigrationContext context)
    {
        var step = await _runService.GetOrCreateStepAsync(context.Run.Id, MigrationStepType.Clear);
        context.Step = step;
        step.Status = MigrationStepStatus.Loading;
        // `??=` keeps the first start time when the step already existed from an earlier attempt,
        // so a retry does not reset it.
        step.StartedOnUtc ??= DateTime.UtcNow;

        // Only final runs other than the current one qualify, so a run that can still resume keeps
        // its staging rows.
        var runs = (await _runService.SearchRunsAsync(context.StoreId))
            .Where(run => run.Id != context.Run.Id && MigrationRunService.IsFinal(run))
            .ToList();
        step.Expected = runs.Count;
        await _runService.UpdateStepAsync(step);

        var deleted = 0;
        foreach (var run in runs)
        {
            // Cancellation is checked before each run and propagates, which leaves the step in
            // Loading with partial counts.
            context.CancellationToken.ThrowIfCancellationRequested();
            try
            {
                var rows = await _stagingService.DeleteByRunAsync(run.Id);
                deleted += rows;
                // A run with no rows counts as skipped: for runs holding 120, 0 and 40 rows,
                // Succeeded is 2, Skipped is 1 and the message reads "160 staging rows deleted
                // from 2 runs."
                if (rows > 0)
                    step.Succeeded++;
                else
                    step.Skipped++;
            }
            catch (Exception exception)
            {
                // The failure is counted and logged, and the loop goes on, so Processed still
                // reaches Expected.
                step.Failed++;
                await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Clear, MigrationLogLevel.Error,
                    $"The staging rows of run #{run.Id} could not be deleted: {exception.Message}", exception.ToString());
            }

            step.Processed++;
        }

        step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
        step.Message = $"{deleted} staging rows deleted from {step.Succeeded} runs.";
        step.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateStepAsync(step);
        await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Clear,
            step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info, step.Message);

        // True only when no run failed, even if some runs were skipped.
        return step.Failed == 0;
    }

    #endregion
}

using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// Migration runs and their steps
/// </summary>
public class MigrationRunService
{
    #region Fields

    protected readonly IRepository<MigrationRun> _runRepository;
    protected readonly IRepository<MigrationStep> _stepRepository;

    #endregion

    #region Ctor

    public MigrationRunService(IRepository<MigrationRun> runRepository,
        IRepository<MigrationStep> stepRepository)
    {
        _runRepository = runRepository;
        _stepRepository = stepRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the bit of a step type in a run's steps mask
    /// </summary>
    protected static long GetStepBit(MigrationStepType stepType) => 1L << (int)stepType;

    #endregion

    #region Methods

    /// <summary>
    /// Whether the run was started with the step selected
    /// </summary>
    public static bool HasStep(MigrationRun run, MigrationStepType stepType) => (run.StepsMask & GetStepBit(stepType)) != 0;

    /// <summary>
    /// Whether a running run has written no heartbeat within the given time
    /// </summary>
    public static bool IsStale(MigrationRun run, TimeSpan staleAfter) =>
        (run.HeartbeatUtc ?? run.StartedOnUtc ?? run.CreatedOnUtc) < DateTime.UtcNow - staleAfter;

    /// <summary>
    /// Whether the run has ended and can neither resume nor run on
    /// </summary>
    public static bool IsFinal(MigrationRun run) => run.Status is MigrationRunStatus.Completed or MigrationRunStatus.CompletedWithErrors
        or MigrationRunStatus.Failed or MigrationRunStatus.Cancelled;

    /// <summary>
    /// Creates a run with its selected steps
    /// </summary>
    public virtual async Task<MigrationRun> CreateRunAsync(int storeId, string siteId, string siteUrl, MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps, string optionsJson, int startedByCustomerId)
    {
        var run = new MigrationRun
        {
            StoreId = storeId,
            SiteId = siteId,
            SiteUrl = siteUrl,
            Mode = mode,
            Status = MigrationRunStatus.Created,
            StepsMask = steps.Aggregate(0L, (mask, step) => mask | GetStepBit(step)),
            OptionsJson = optionsJson,
            StartedByCustomerId = startedByCustomerId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await _runRepository.InsertAsync(run);

        return run;
    }

    /// <summary>
    /// Gets a run
    /// </summary>
    public virtual Task<MigrationRun> GetRunByIdAsync(int id) => _runRepository.GetByIdAsync(id);

    /// <summary>
    /// Gets the latest run of a store
    /// </summary>
    public virtual Task<MigrationRun> GetLatestRunAsync(int storeId) =>
        _runRepository.Table.Where(run => run.StoreId == storeId).OrderByDescending(run => run.Id).FirstOrDefaultAsync();

    /// <summary>
    /// Gets the runs in any of the given statuses, oldest first
    /// </summary>
    public virtual async Task<IList<MigrationRun>> GetRunsByStatusAsync(params MigrationRunStatus[] statuses)
    {
        var statusIds = statuses.Select(status => (int)status).ToList();
        return await _runRepository.Table.Where(run => statusIds.Contains(run.StatusId)).OrderBy(run => run.Id).ToListAsync();
    }

    /// <summary>
    /// Gets the runs that finished before the given time
    /// </summary>
    public virtual async Task<IList<MigrationRun>> GetFinishedRunsAsync(DateTime finishedBeforeUtc) =>
        await _runRepository.Table.Where(run => run.FinishedOnUtc != null && run.FinishedOnUtc < finishedBeforeUtc).ToListAsync();

    /// <summary>
    /// Searches runs, newest first
    /// </summary>
    public virtual Task<IPagedList<MigrationRun>> SearchRunsAsync(int? storeId = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
        _runRepository.Table.Where(run => storeId == null || run.StoreId == storeId)
            .OrderByDescending(run => run.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    /// <summary>
    /// Updates a run
    /// </summary>
    public virtual async Task UpdateRunAsync(MigrationRun run)
    {
        run.UpdatedOnUtc = DateTime.UtcNow;
        await _runRepository.UpdateAsync(run);
    }

    /// <summary>
    /// Deletes a run with its steps
    /// </summary>
    public virtual async Task DeleteRunAsync(MigrationRun run)
    {
        await _stepRepository.DeleteAsync(step => step.RunId == run.Id);
        await _runRepository.DeleteAsync(run);
    }

    /// <summary>
    /// Reads the pause and cancel requests of a run as they are stored now
    /// </summary>
    public virtual async Task<(bool CancelRequested, bool PauseRequested)> GetRequestsAsync(int runId)
    {
        var run = await _runRepository.GetByIdAsync(runId);
        return (run?.CancelRequested ?? false, run?.PauseRequested ?? false);
    }

    /// <summary>
    /// Requests a run to pause or to cancel
    /// </summary>
    public virtual async Task SetRequestsAsync(int runId, bool pause = false, bool cancel = false)
    {
        if (await _runRepository.GetByIdAsync(runId) is not MigrationRun run)
            return;

        run.PauseRequested |= pause;
        run.CancelRequested |= cancel;
        await UpdateRunAsync(run);
    }

    /// <summary>
    /// Marks a run that is not executing as cancelled
    /// </summary>
    public virtual async Task MarkCancelledAsync(int runId)
    {
        if (await _runRepository.GetByIdAsync(runId) is not MigrationRun run)
            return;

        run.Status = MigrationRunStatus.Cancelled;
        run.CancelRequested = true;
        run.PauseRequested = false;
        run.FinishedOnUtc ??= DateTime.UtcNow;
        await UpdateRunAsync(run);
    }

    /// <summary>
    /// Gets the steps of a run in their order
    /// </summary>
    public virtual async Task<IList<MigrationStep>> GetStepsAsync(int runId) =>
        await _stepRepository.Table.Where(step => step.RunId == runId).OrderBy(step => step.StepTypeId).ToListAsync();

    /// <summary>
    /// Gets the step of a run, creating it as pending when the run has none yet
    /// </summary>
    public virtual async Task<MigrationStep> GetOrCreateStepAsync(int runId, MigrationStepType stepType)
    {
        var step = await _stepRepository.Table.FirstOrDefaultAsync(item => item.RunId == runId && item.StepTypeId == (int)stepType);
        if (step != null)
            return step;

        step = new MigrationStep { RunId = runId, StepType = stepType, Status = MigrationStepStatus.Pending };
        await _stepRepository.InsertAsync(step);

        return step;
    }

    /// <summary>
    /// Updates a step
    /// </summary>
    public virtual Task UpdateStepAsync(MigrationStep step) => _stepRepository.UpdateAsync(step);

    #endregion
}

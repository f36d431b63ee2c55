using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// Staging rows: what the extract read from Wix, waiting to be loaded into nop
/// </summary>
public class MigrationStagingService
{
    #region Fields

    protected readonly IRepository<MigrationStaging> _stagingRepository;

    #endregion

    #region Ctor

    public MigrationStagingService(IRepository<MigrationStaging> stagingRepository)
    {
        _stagingRepository = stagingRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Inserts staging rows in batches
    /// </summary>
    public virtual async Task InsertBatchAsync(IList<MigrationStaging> rows)
    {
        foreach (var row in rows)
            row.CreatedOnUtc = DateTime.UtcNow;

        foreach (var chunk in rows.Chunk(WixMigrationDefaults.StagingInsertBatch))
            await _stagingRepository.InsertAsync(chunk);
    }

    /// <summary>
    /// Updates staging rows
    /// </summary>
    public virtual async Task UpdateAsync(IList<MigrationStaging> rows)
    {
        foreach (var row in rows)
            await _stagingRepository.UpdateAsync(row);
    }

    /// <summary>
    /// Gets the pending rows of the given root types of a step after a row id, in id order
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetPendingBatchAsync(int runId, MigrationStepType stepType,
        WixEntityType[] rootTypes, int afterId, int take)
    {
        var typeIds = rootTypes.Select(type => (int)type).ToList();
        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && typeIds.Contains(row.EntityTypeId)
                && row.StatusId == (int)StagingStatus.Pending && row.Id > afterId)
            .OrderBy(row => row.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the rows of the given types of a step after a row id, whatever their status, in id order
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetBatchAsync(int runId, MigrationStepType stepType,
        WixEntityType[] entityTypes, int afterId, int take)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToList();
        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && typeIds.Contains(row.EntityTypeId) && row.Id > afterId)
            .OrderBy(row => row.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all rows of one type of a step, in id order
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetAllAsync(int runId, MigrationStepType stepType, WixEntityType entityType) =>
        await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.EntityTypeId == (int)entityType)
            .OrderBy(row => row.Id)
            .ToListAsync();

    /// <summary>
    /// Gets the rows of one type whose parent is one of the given keys, in their sort order
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetChildrenAsync(int runId, IEnumerable<string> parentKeys, WixEntityType entityType)
    {
        var keys = parentKeys.ToList();
        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.EntityTypeId == (int)entityType && keys.Contains(row.ParentKey))
            .OrderBy(row => row.SortOrder).ThenBy(row => row.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets sample rows of a step, optionally of the given types only
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetSamplesAsync(int runId, MigrationStepType stepType, WixEntityType[] entityTypes, int take)
    {
        var typeIds = entityTypes?.Select(type => (int)type).ToList();
        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && (typeIds == null || typeIds.Contains(row.EntityTypeId)))
            .OrderBy(row => row.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Counts the rows of a run, optionally of one step and of the given types only
    /// </summary>
    public virtual Task<int> CountAsync(int runId, MigrationStepType? stepType = null, IEnumerable<WixEntityType> entityTypes = null)
    {
        var stepTypeId = (int?)stepType;
        var typeIds = entityTypes?.Select(type => (int)type).ToList();
        return _stagingRepository.Table.CountAsync(row => row.RunId == runId && (stepTypeId == null || row.StepTypeId == stepTypeId)
            && (typeIds == null || typeIds.Contains(row.EntityTypeId)));
    }

    /// <summary>
    /// Sets the failed rows of a step back to pending; returns how many
    /// </summary>
    public virtual async Task<int> ResetFailedAsync(int runId, MigrationStepType stepType)
    {
        var failed = await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.StatusId == (int)StagingStatus.Failed)
            .ToListAsync();
        foreach (var row in failed)
        {
            row.Status = StagingStatus.Pending;
            row.Error = null;
        }
        await UpdateAsync(failed);

        return failed.Count;
    }

    /// <summary>
    /// Deletes the rows of the given steps that are, or hang under, the given root keys; returns how many
    /// </summary>
    public virtual Task<int> DeleteByKeysAsync(int runId, MigrationStepType[] stepTypes, IList<string> rootKeys)
    {
        var stepTypeIds = stepTypes.Select(type => (int)type).ToList();
        var keys = rootKeys.ToList();
        return _stagingRepository.DeleteAsync(row => row.RunId == runId && stepTypeIds.Contains(row.StepTypeId)
            && (keys.Contains(row.SourceKey) || keys.Contains(row.ParentKey)));
    }

    /// <summary>
    /// Deletes the rows of a step
    /// </summary>
    public virtual Task DeleteStepAsync(int runId, MigrationStepType stepType) =>
        _stagingRepository.DeleteAsync(row => row.RunId == runId && row.StepTypeId == (int)stepType);

    /// <summary>
    /// Deletes the rows of a run; returns how many
    /// </summary>
    public virtual Task<int> DeleteByRunAsync(int runId) => _stagingRepository.DeleteAsync(row => row.RunId == runId);

    #endregion
}

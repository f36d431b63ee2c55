using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// The migration log: the lines of each run, as the settings' log mode lets them through
/// </summary>
public class MigrationLogService
{
    #region Fields

    protected readonly IRepository<MigrationLog> _logRepository;

    #endregion

    #region Ctor

    public MigrationLogService(IRepository<MigrationLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes a log line unless the settings' log mode leaves its level out
    /// </summary>
    public virtual async Task LogAsync(WixMigrationSettings settings, int runId, MigrationStepType? stepType, MigrationLogLevel level,
        string message, string details = null, WixEntityType? entityType = null, string sourceKey = null, int nopEntityId = 0)
    {
        var minimum = settings?.LogMode switch
        {
            MigrationLogMode.WarningsAndErrors => MigrationLogLevel.Warning,
            MigrationLogMode.ErrorsOnly => MigrationLogLevel.Error,
            _ => MigrationLogLevel.Info
        };
        if (level < minimum)
            return;

        await _logRepository.InsertAsync(new MigrationLog
        {
            RunId = runId,
            StepTypeId = (int?)stepType ?? 0,
            LogLevel = level,
            EntityTypeId = (int?)entityType ?? 0,
            SourceKey = sourceKey,
            NopEntityId = nopEntityId,
            Message = message,
            Details = details,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Gets the last lines of a run, newest first
    /// </summary>
    public virtual async Task<IList<MigrationLog>> GetLastAsync(int runId, int count) =>
        await _logRepository.Table.Where(log => log.RunId == runId).OrderByDescending(log => log.Id).Take(count).ToListAsync();

    /// <summary>
    /// Gets the most frequent error messages of a run with how often each was logged
    /// </summary>
    public virtual async Task<IList<(string Message, int Count)>> GetTopErrorsAsync(int runId, int count = 10)
    {
        var errors = await _logRepository.Table
            .Where(log => log.RunId == runId && log.LogLevelId == (int)MigrationLogLevel.Error)
            .GroupBy(log => log.Message)
            .Select(group => new { Message = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count).ThenBy(item => item.Message)
            .Take(count)
            .ToListAsync();

        return errors.Select(item => (item.Message, item.Count)).ToList();
    }

    /// <summary>
    /// Searches log lines, newest first
    /// </summary>
    public virtual Task<IPagedList<MigrationLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? runId = null,
        int stepTypeId = 0, int logLevelId = 0, int entityTypeId = 0, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;
        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (runId > 0)
            query = query.Where(log => log.RunId == runId.Value);
        if (stepTypeId > 0)
            query = query.Where(log => log.StepTypeId == stepTypeId);
        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        if (entityTypeId > 0)
            query = query.Where(log => log.EntityTypeId == entityTypeId);
        if (!string.IsNullOrWhiteSpace(searchText))
            query = query.Where(log => log.Message.Contains(searchText) || log.SourceKey.Contains(searchText));

        return query.OrderByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Deletes the lines written before the given time
    /// </summary>
    public virtual Task DeleteOlderThanAsync(DateTime olderThanUtc) => _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);

    /// <summary>
    /// Deletes the lines of a run
    /// </summary>
    public virtual Task DeleteByRunAsync(int runId) => _logRepository.DeleteAsync(log => log.RunId == runId);

    #endregion
}

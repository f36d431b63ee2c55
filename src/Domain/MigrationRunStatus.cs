/*
 * Lifecycle states of a migration run, stored as numbers spaced by ten.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public enum MigrationRunStatus
{
    Created = 0,
    Running = 10,
    Paused = 20,
    Completed = 30,
    CompletedWithErrors = 40,
    Failed = 50,
    Cancelled = 60,
    Interrupted = 70
}

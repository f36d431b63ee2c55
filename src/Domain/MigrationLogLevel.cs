/*
 * Severity levels for migration log entries; the numeric values rise from Info to Error.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public enum MigrationLogLevel
{
    Info = 10,
    Warning = 20,
    Error = 30
}

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Default min level written to nop migration log (Migration settings: log mode).
/// </summary>
public enum MigrationLogMode
{
    /// <summary>
    /// Zero is the default for an unset setting, so every level is written.
    /// </summary>
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}

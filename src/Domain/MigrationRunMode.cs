namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Preview is zero, so an unset mode never writes to nop.
/// </summary>
public enum MigrationRunMode
{
    /// <summary>Extract only; no nop writes.</summary>
    Preview = 0,

    /// <summary>Load and write nop (upsert).</summary>
    Import = 10,

    /// <summary>Delete migrated rows for this run (newest first).</summary>
    Undo = 20,

    /// <summary>Delete staging rows for this run only.</summary>
    Clear = 30
}

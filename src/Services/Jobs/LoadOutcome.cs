namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Result of loading one staged row into nop.
/// </summary>
public enum LoadOutcome
{
    /// <summary>A new nop row was created.</summary>
    Inserted = 0,

    /// <summary>An existing nop row was updated.</summary>
    Updated = 1,

    /// <summary>The row was not written.</summary>
    Skipped = 2
}

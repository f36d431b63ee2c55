namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// A staged row starts at Pending and ends as Loaded, Failed or Skipped.
/// </summary>
public enum StagingStatus
{
    /// <summary>Staged before load.</summary>
    Pending = 0,

    /// <summary>Nop target saved.</summary>
    Loaded = 10,

    /// <summary>Dependency missing or load error.</summary>
    Failed = 20,

    /// <summary>Filtered by import options (e.g. unpublished when AllPublished).</summary>
    Skipped = 30
}

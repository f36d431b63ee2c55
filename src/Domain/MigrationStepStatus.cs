namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Values up to Loading follow extract then load, and Completed onward are end states.
/// </summary>
public enum MigrationStepStatus
{
    Pending = 0,

    /// <summary>ExtractAsync running — staging not complete.</summary>
    Extracting = 10,

    /// <summary>Staging complete — ready for load (automation may continue).</summary>
    Extracted = 20,

    /// <summary>LoadAsync writing to nop.</summary>
    Loading = 30,
    Completed = 40,
    CompletedWithErrors = 50,
    Failed = 60,
    Skipped = 70,
    Cancelled = 80
}

/*
 * Tracks one step inside a run. It holds the step's status, an expected count and several actual
 * counts, two cursors for resuming, timing and messages. StepType and Status wrap the integer
 * columns by casting.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationStep : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    /// <summary>MigrationStepStatus.</summary>
    public int StatusId { get; set; }

    /// <summary>
    /// This is nullable, so an unknown total can be told apart from a total of zero; the other
    /// counters default to 0.
    /// </summary>
    public int? Expected { get; set; }

    /// <summary>
    /// Extracted, Processed, Succeeded, Failed, Skipped and Updated are independent counters, and
    /// nothing in this class keeps them consistent with each other.
    /// </summary>
    public int Extracted { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public int Updated { get; set; }

    /// <summary>Chunk-cursor: vanaf hier eerstvolgende Pending-staging-rij (Id >).</summary>
    public int LastStagingId { get; set; }

    /// <summary>Extract-cursor (opaque, per stap bepaald door de WixDataContext).</summary>
    public string ExtractCursor { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    public string LastError { get; set; }

    public string Message { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public MigrationStepStatus Status
    {
        get => (MigrationStepStatus)StatusId;
        set => StatusId = (int)value;
    }
}

/*
 * Describes one migration run for a store and a source site. It holds the status, mode, selected
 * steps, options, current step, cancel and pause flags, timing, heartbeat, last error and summary.
 * Status and Mode wrap the integer columns by casting.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationRun : BaseEntity
{
    public int StoreId { get; set; }

    public string SiteId { get; set; }

    public string SiteUrl { get; set; }

    /// <summary>MigrationRunStatus.</summary>
    public int StatusId { get; set; }

    public int ModeId { get; set; }

    /// <summary>
    /// Because this is a long, the mask has room for 64 bits.
    /// </summary>
    public long StepsMask { get; set; }

    public string OptionsJson { get; set; }

    public int CurrentStepTypeId { get; set; }

    /// <summary>
    /// Cancel and pause are plain flags on the row, so a request only takes effect where other code
    /// reads them.
    /// </summary>
    public bool CancelRequested { get; set; }

    /// <summary>
    /// Gebruikersverzoek om een lopende run te pauzeren.
    /// </summary>
    public bool PauseRequested { get; set; }

    /// <summary>
    /// The start, finish and heartbeat times are nullable and stay null on a new instance until
    /// they are set.
    /// </summary>
    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    /// <summary>Lease-heartbeat van de runner.</summary>
    public DateTime? HeartbeatUtc { get; set; }

    public string LastError { get; set; }

    public string SummaryJson { get; set; }

    public int StartedByCustomerId { get; set; }

    public string MachineName { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public MigrationRunStatus Status
    {
        get => (MigrationRunStatus)StatusId;
        set => StatusId = (int)value;
    }

    public MigrationRunMode Mode
    {
        get => (MigrationRunMode)ModeId;
        set => ModeId = (int)value;
    }
}

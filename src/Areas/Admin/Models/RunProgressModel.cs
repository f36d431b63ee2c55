/*
 * Everything the run page and its status JSON show about one migration run. This covers status and
 * mode, preformatted dates, pause, cancel and control flags, a summary JSON string, the staging
 * row count and elapsed time, plus per-step progress, recent log lines and the most frequent
 * errors. Dates and elapsed time are strings, so the client shows them as they are.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the progress of a migration run (the run page and its status JSON)
/// </summary>
public record RunProgressModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// The three lists are created empty so serialization and the view never meet a null
    /// collection.
    /// </summary>
    public RunProgressModel()
    {
        Steps = new List<StepProgressModel>();
        LastLogs = new List<LogLineModel>();
        TopErrors = new List<TopErrorModel>();
    }

    #endregion

    #region Properties

    public int StatusId { get; set; }

    public string Status { get; set; }

    public int ModeId { get; set; }

    public string Mode { get; set; }

    public string SiteId { get; set; }

    public string StoreName { get; set; }

    public string CurrentStep { get; set; }

    /// <summary>
    /// Dates already formatted in the admin's time zone; empty when not set
    /// </summary>
    public string CreatedOn { get; set; }

    public string StartedOn { get; set; }

    public string FinishedOn { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Separate from Status, so the page can flag a run that is still marked as running but may no
    /// longer be progressing.
    /// </summary>
    public bool IsStale { get; set; }

    /// <summary>
    /// Separate from the request flags below: a pause or cancel can be requested while the run is
    /// not yet final.
    /// </summary>
    public bool IsFinal { get; set; }

    public bool PauseRequested { get; set; }

    public bool CancelRequested { get; set; }

    public bool CanPause { get; set; }

    public bool CanResume { get; set; }

    public bool CanCancel { get; set; }

    public bool CanUndo { get; set; }

    public bool CanDelete { get; set; }

    /// <summary>
    /// Summary kept as a raw JSON string and passed through to the client unchanged.
    /// </summary>
    public string SummaryJson { get; set; }

    public int StagingRows { get; set; }

    public string Elapsed { get; set; }

    public IList<StepProgressModel> Steps { get; set; }

    public IList<LogLineModel> LastLogs { get; set; }

    public IList<TopErrorModel> TopErrors { get; set; }

    #endregion
}

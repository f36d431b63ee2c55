/*
 * One migration run as a row of the admin run list. It carries the mode and status both as numeric
 * ids and as display text, plus the store, Wix site, timestamps, a step summary, the machine name
 * and flags for which row actions to offer.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration run in the run list
/// </summary>
public record RunModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Numeric run mode; Mode holds the text shown for the same value.
    /// </summary>
    public int ModeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.Mode")]
    public string Mode { get; set; }

    /// <summary>
    /// Numeric run status; Status holds the text shown for the same value.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.Status")]
    public string Status { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.Store")]
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.SiteId")]
    public string SiteId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Nullable so a run that has not started, or has not finished, can be shown with empty dates
    /// instead of a default DateTime.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.StartedOn")]
    public DateTime? StartedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.FinishedOn")]
    public DateTime? FinishedOn { get; set; }

    /// <summary>
    /// Steps condensed into one display string instead of a list, unlike the progress model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.Steps")]
    public string StepsSummary { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Runs.Fields.MachineName")]
    public string MachineName { get; set; }

    /// <summary>
    /// Decides whether the list offers the undo and delete actions for this row.
    /// </summary>
    public bool CanUndo { get; set; }

    public bool CanDelete { get; set; }

    #endregion
}

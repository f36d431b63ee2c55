using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the posted data of the dashboard's preview and start buttons
/// </summary>
public record StartRunModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Order date range in the admin's time zone
    /// </summary>
    public DateTime? OrdersFromDate { get; set; }

    public DateTime? OrdersToDate { get; set; }

    /// <summary>
    /// The selected step type identifiers
    /// </summary>
    public IList<int> Steps { get; set; }

    public bool DryRun { get; set; }

    #endregion
}

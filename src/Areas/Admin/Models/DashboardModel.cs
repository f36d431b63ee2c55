using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration dashboard model
/// </summary>
public record DashboardModel : BaseNopModel
{
    #region Ctor

    public DashboardModel()
    {
        RunSearch = new RunSearchModel();
        Steps = new List<StepSelectionModel>();
    }

    #endregion

    #region Properties

    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// The store the migration writes to
    /// </summary>
    public int TargetStoreId { get; set; }

    public string TargetStoreName { get; set; }

    /// <summary>
    /// True when all stores are in scope while there is more than one store
    /// </summary>
    public bool ChooseStoreWarning { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// True when the settings hold the Wix credentials
    /// </summary>
    public bool IsConfigured { get; set; }

    public string SiteId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersFromDateUtc")]
    public DateTime? OrdersFromDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Fields.OrdersToDateUtc")]
    public DateTime? OrdersToDate { get; set; }

    public RunSearchModel RunSearch { get; set; }

    /// <summary>
    /// The cached connection check; null when the plugin is not configured or the check failed
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }

    public string ConnectionError { get; set; }

    public IList<StepSelectionModel> Steps { get; set; }

    /// <summary>
    /// The latest run of the target store, or 0 when there is none
    /// </summary>
    public int LatestRunId { get; set; }

    /// <summary>
    /// True when a run of another store is executing
    /// </summary>
    public bool OtherRunExecuting { get; set; }

    #endregion
}

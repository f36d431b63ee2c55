using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the search model of the migration run list
/// </summary>
public record RunSearchModel : BaseSearchModel
{
    #region Properties

    /// <summary>
    /// The store whose runs are listed; 0 lists the runs of all stores
    /// </summary>
    public int StoreId { get; set; }

    #endregion
}

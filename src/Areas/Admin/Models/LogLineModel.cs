using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents one of the last log lines of a migration run
/// </summary>
public record LogLineModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Already formatted in the admin's time zone
    /// </summary>
    public string CreatedOn { get; set; }

    public int LevelId { get; set; }

    public string Level { get; set; }

    public string Message { get; set; }

    #endregion
}

using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents an error message of a migration run with the number of times it was logged
/// </summary>
public record TopErrorModel : BaseNopModel
{
    #region Properties

    public string Message { get; set; }

    public int Count { get; set; }

    #endregion
}

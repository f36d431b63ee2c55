using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration run list model
/// </summary>
public record RunListModel : BasePagedListModel<RunModel>
{
}

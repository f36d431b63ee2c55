using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the Wix-to-nopCommerce ID map list model
/// </summary>
public record MapListModel : BasePagedListModel<MapModel>
{
}

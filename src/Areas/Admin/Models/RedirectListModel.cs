using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>Paged grid payload.</summary>
public partial record RedirectListModel : BasePagedListModel<RedirectModel>
{
}

/*
 * Carries one page of log rows for the admin log grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models
{
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}

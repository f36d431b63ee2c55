using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Outcome of checking one requirement against the connection's granted scopes
/// (the detail lives in <see cref="Text"/>).
/// </summary>
public record ConnectionRequirementModel : BaseNopModel
{
    public string Name { get; set; }

    /// <summary>
    /// This is a plain int. This type gives no meaning to its values.
    /// </summary>
    public int Status { get; set; }

    public string Text { get; set; }
}

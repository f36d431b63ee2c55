using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration step in the dashboard's step picker
/// </summary>
public record StepSelectionModel : BaseNopModel
{
    #region Properties

    public int StepTypeId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool Selected { get; set; }

    /// <summary>
    /// The Wix count for the step, or null when it is not known
    /// </summary>
    public int? Expected { get; set; }

    /// <summary>
    /// True when <see cref="Expected"/> is only a lower bound
    /// </summary>
    public bool AtLeast { get; set; }

    public bool Disabled { get; set; }

    public string DisabledReason { get; set; }

    #endregion
}

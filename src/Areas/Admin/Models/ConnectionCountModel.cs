using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Preview count for a single migration step. <see cref="Error"/> is set when that step's
/// count query failed; <see cref="AtLeast"/> is set when the count is only a lower bound.
/// </summary>
public record ConnectionCountModel : BaseNopModel
{
    public int StepTypeId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Nullable, so a step with no count, such as one whose query failed, is distinct from a real
    /// zero.
    /// </summary>
    public int? Count { get; set; }

    public bool AtLeast { get; set; }

    public string Error { get; set; }

    /// <summary>
    /// The cast does no range check. An id with no matching member gives an unnamed enum value, not
    /// an exception.
    /// </summary>
    public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}

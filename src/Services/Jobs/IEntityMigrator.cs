using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// One Wix entity type: count → extract → load implementation nop.
/// Add new <see cref="MigrationStepType"/> by registering in <see cref="MigrationServiceCollectionExtensions"/>.
/// </summary>
public interface IEntityMigrator
{
    /// <summary>
    /// This is the step this migrator serves. The expected order per run is count, extract, load,
    /// then post-load. Load upserts only what extract staged, so running extract again for the same
    /// run must not duplicate rows.
    /// </summary>
    MigrationStepType StepType { get; }

    /// <summary>Prerequisite migrators that must complete before this type.</summary>
    IReadOnlyList<StepRequirement> Requirements { get; }

    /// <summary>
    /// Quick total for progress bar (API or staging). Return null if unknown — UI uses indeterminate bar.
    /// </summary>
    Task<int?> CountAsync(MigrationContext context);

    /// <summary>
    /// Fetch from Wix into plugin staging tables for this step (idempotent per run).
    /// </summary>
    Task ExtractAsync(MigrationContext context);

    /// <summary>
    /// Upsert staged rows into nop tables.
    /// </summary>
    Task LoadAsync(MigrationContext context);

    /// <summary>
    /// Optional fix-ups after load (e.g. parent category mapping). No nop rows returned.
    /// </summary>
    Task PostLoadAsync(MigrationContext context);
}

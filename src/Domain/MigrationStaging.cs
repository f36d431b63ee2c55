/*
 * Holds one extracted source record as JSON, together with its run, step and entity type, source
 * and parent keys, sort order, status, resulting nopCommerce id and any error. Three enum
 * properties wrap the integer columns by casting.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationStaging : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public string ParentKey { get; set; }

    public int SortOrder { get; set; }

    public string Json { get; set; }

    /// <summary>StagingStatus.</summary>
    public int StatusId { get; set; }

    /// <summary>
    /// This is a non-nullable int, so a row that has not been written yet holds 0 here rather than
    /// null.
    /// </summary>
    public int NopEntityId { get; set; }

    public string Error { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public WixEntityType EntityType
    {
        get => (WixEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }

    public StagingStatus Status
    {
        get => (StagingStatus)StatusId;
        set => StatusId = (int)value;
    }
}

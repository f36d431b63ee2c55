/*
 * Stores one log line of a migration run, tied to a run, a step type, a log level, an entity type
 * and a source record, with an optional nopCommerce id. The enum-typed properties read and write
 * the integer columns by plain casts.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationLog : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public int NopEntityId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// The casts do not validate, so an integer with no matching enum member reads back as an
    /// unnamed enum value instead of throwing.
    /// </summary>
    public MigrationLogLevel LogLevel
    {
        get => (MigrationLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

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
}

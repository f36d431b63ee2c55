/*
 * Records how one source entity, identified by store, entity type and source key, corresponds to a
 * nopCommerce row given by table name and id. It also keeps the source path with its hash, a
 * content hash, the parent id, run references and timestamps. EntityType wraps EntityTypeId by
 * casting.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationMap : BaseEntity
{
    /// <summary>Winkel waartoe deze migratie behoort.</summary>
    public int StoreId { get; set; }

    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public string Slug { get; set; }

    public string SourcePath { get; set; }

    public string SourcePathHash { get; set; }

    /// <summary>Tabelnaam in de nopCommerce-database.</summary>
    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int ParentNopEntityId { get; set; }

    public bool CreatedByPlugin { get; set; }

    /// <summary>
    /// This is nullable, so a missing source modification time is stored as null rather than as a
    /// default date.
    /// </summary>
    public DateTime? SourceModifiedUtc { get; set; }

    public string ContentHash { get; set; }

    /// <summary>
    /// RunId and CreatedByRunId are separate columns, and nothing in this class keeps them equal.
    /// </summary>
    public int RunId { get; set; }

    public int CreatedByRunId { get; set; }

    public string ExtraJson { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public WixEntityType EntityType
    {
        get => (WixEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }
}

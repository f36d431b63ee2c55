/*
 * A single row of the Wix-to-nopCommerce ID map as shown in the admin list. It pairs a Wix source
 * key, slug and path with the nopCommerce entity it was mapped to, the owning store and the run
 * that last wrote it. Each label comes from a locale resource key.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a row of the Wix-to-nopCommerce ID map
/// </summary>
public record MapModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Numeric entity type kept next to the display text in EntityType, so the row can be told
    /// apart by type without parsing the text.
    /// </summary>
    public int EntityTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.EntityType")]
    public string EntityType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.SourceKey")]
    public string SourceKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.Slug")]
    public string Slug { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.SourcePath")]
    public string SourcePath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.NopEntity")]
    public string NopEntityName { get; set; }

    /// <summary>
    /// Identifier of the mapped nopCommerce record; read it together with NopEntityName, because
    /// the same number can belong to different tables.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.NopEntityId")]
    public int NopEntityId { get; set; }

    /// <summary>
    /// Admin URL of the nopCommerce entity; null when it has no edit page
    /// </summary>
    public string NopEditUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.CreatedByPlugin")]
    public bool CreatedByPlugin { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Identifier of the migration run linked to this map row.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.RunId")]
    public int RunId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Fields.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    #endregion
}

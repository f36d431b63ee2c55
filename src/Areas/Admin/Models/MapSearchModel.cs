/*
 * Filter form for the ID map list, adding run, store, entity type and free-text filters to the
 * standard paging search model. The two select lists feed the store and entity type drop-downs.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the search model of the Wix-to-nopCommerce ID map list
/// </summary>
public record MapSearchModel : BaseSearchModel
{
    #region Ctor

    public MapSearchModel()
    {
        // The lists are created here so a view can enumerate them even before any options are
        // added.
        AvailableEntityTypes = new List<SelectListItem>();
        AvailableStores = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Nullable so an empty run field binds to null instead of zero.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Search.RunId")]
    public int? RunId { get; set; }

    /// <summary>
    /// Plain int, so an unset store binds to zero.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Search.EntityType")]
    public int EntityTypeId { get; set; }

    public IList<SelectListItem> AvailableEntityTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Map.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}

/*
 * Holds the filters for the redirect list grid: store, kind, an optional run and free text. It
 * also holds the path typed into the test box and a display-only switch flag. As a BaseSearchModel
 * it carries the grid's paging settings too.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>Search model for the full redirect list.</summary>
public partial record RedirectSearchModel : BaseSearchModel
{
    /// <summary>
    /// Empty rather than null lists let the search panel render its dropdowns before options are
    /// added.
    /// </summary>
    public RedirectSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableKinds = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.Kind")]
    public int KindId { get; set; }

    public IList<SelectListItem> AvailableKinds { get; set; }

    /// <summary>
    /// Nullable, unlike StoreId and KindId, so the run can be left unset as null instead of a
    /// numeric value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.RunId")]
    public int? RunId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Search.SearchText")]
    public string SearchText { get; set; }

    /// <summary>Path typed in the "test a path" box.</summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Test.Path")]
    public string TestPath { get; set; }

    /// <summary>Display-only: the redirect switch state.</summary>
    public bool RedirectsEnabled { get; set; }
}

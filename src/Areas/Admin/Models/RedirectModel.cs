/*
 * Carries one redirect's fields between the admin edit view and its controller. Each labeled
 * property takes its caption from a locale resource key through NopResourceDisplayName. The two
 * AvailableX lists hold the dropdown options for StoreId and StatusCode. Several numeric values
 * sit beside a text companion: StoreName, Kind and NopEntityName.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>Edit model for a redirect.</summary>
public partial record RedirectModel : BaseNopEntityModel
{
    /// <summary>
    /// The option lists start empty rather than null, so a view can enumerate or bind them before
    /// anything fills them.
    /// </summary>
    public RedirectModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatusCodes = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.StoreId")]
    public int StoreId { get; set; }

    /// <summary>
    /// Options for the StoreId dropdown; StoreName below holds text beside the numeric id.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.SourcePath")]
    public string SourcePath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.TargetUrl")]
    public string TargetUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.CurrentTarget")]
    public string CurrentTarget { get; set; }

    /// <summary>
    /// KindId is the numeric kind, while Kind below holds a string form without a localized label.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.Kind")]
    public int KindId { get; set; }

    public string Kind { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.NopEntity")]
    public string NopEntityName { get; set; }

    /// <summary>
    /// Has no display attribute, so it gets no localized caption; it pairs with NopEntityName
    /// above.
    /// </summary>
    public int NopEntityId { get; set; }

    /// <summary>
    /// A plain bool, so an unchecked box binds as false.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.FollowEntity")]
    public bool FollowEntity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.StatusCode")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Options for the StatusCode dropdown, kept separate from the int that receives the chosen
    /// value.
    /// </summary>
    public IList<SelectListItem> AvailableStatusCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.IsActive")]
    public bool IsActive { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.MatchPrefix")]
    public bool MatchPrefix { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.HitCount")]
    public int HitCount { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedOn, so it can hold no time at all.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.LastHit")]
    public DateTime? LastHit { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.RunId")]
    public int RunId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }
}

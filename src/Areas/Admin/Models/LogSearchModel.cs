/*
 * Holds the filters an admin can set when searching the migration log: a creation date range, a
 * run id, three dropdown choices and free text. Paging fields come from the search base record,
 * and each dropdown pairs a chosen int id with the option list it is picked from.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models
{
    public record LogSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Starts all three option lists empty rather than null, so a view can bind them before
        /// they are filled.
        /// </summary>
        public LogSearchModel()
        {
            AvailableStepTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
            AvailableEntityTypes = new List<SelectListItem>();
        }

        /// <summary>
        /// Nullable, so a blank date picker leaves the value null instead of a default date.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.RunId")]
        [UIHint("Int32Nullable")]
        public int? RunId { get; set; }

        /// <summary>
        /// Non-nullable, so a choice that is not posted binds as zero.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.StepType")]
        public int StepTypeId { get; set; }
        public IList<SelectListItem> AvailableStepTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.EntityType")]
        public int EntityTypeId { get; set; }
        public IList<SelectListItem> AvailableEntityTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Search.SearchText")]
        public string SearchText { get; set; }
    }
}

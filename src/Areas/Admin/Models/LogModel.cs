/*
 * Holds one migration log entry shaped for the admin grid, with each display-name attribute naming
 * a localized resource key for its label. Step type, log level and entity type each arrive as a
 * numeric id plus a text form of the same value.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models
{
    public record LogModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.RunId")]
        public int RunId { get; set; }

        /// <summary>
        /// Raw id behind StepType; it has no display attribute, so it gets no localized label of
        /// its own.
        /// </summary>
        public int StepTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.StepType")]
        public string StepType { get; set; }

        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.LogLevel")]
        public string LogLevel { get; set; }

        public int EntityTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.EntityType")]
        public string EntityType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.SourceKey")]
        public string SourceKey { get; set; }

        /// <summary>
        /// A plain int, so it is never null; an entry with no linked entity still holds a number
        /// here, zero by default.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.NopEntityId")]
        public int NopEntityId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}

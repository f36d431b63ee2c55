/*
 * Serves the admin page of the migration log. List builds the search form with its filter
 * dropdowns and renders the view. The grid on that view posts its filters to LogList, which turns
 * them into one SearchAsync call on MigrationLogService. LogList then maps each returned row to a
 * LogModel with localized enum names and dates in the admin's time. Both actions need the
 * plugin-management permission and share nothing but the injected services. In every id filter, 0
 * or a missing value stands for no filter.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin controller for the migration log
/// </summary>
public class WixMigrationLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly MigrationLogService _logService;

    #endregion

    #region Ctor

    public WixMigrationLogController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        MigrationLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _logService = logService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the localized values of an enum as select list items, led by an "All" item with the value 0
    /// </summary>
    protected async Task<IList<SelectListItem>> PrepareEnumItemsAsync<TEnum>(TEnum value, string allText) where TEnum : struct, Enum
    {
        // ToSelectListAsync(false) marks no item as selected, so the passed value only fixes which
        // enum is listed. Copying the items into a List of SelectListItem is what lets the "All"
        // item be inserted in front.
        var items = (await value.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        items.Insert(0, new SelectListItem(allText, "0"));

        return items;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Displays the migration log with its search filters
    /// </summary>
    /// <param name="runId">Optional run id used to open the log of one migration run</param>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Search.All");

        // A nullable comparison with null is false, so a missing, zero or negative run id all
        // become null and the grid opens unfiltered. A run id of 7 opens the log of run 7 only.
        var searchModel = new LogSearchModel { RunId = runId > 0 ? runId : null };
        searchModel.SetGridPageSize();
        // The enum members passed here only choose the enum type of each dropdown; their own
        // values play no part.
        searchModel.AvailableStepTypes = await PrepareEnumItemsAsync(MigrationStepType.Site, allText);
        searchModel.AvailableLogLevels = await PrepareEnumItemsAsync(MigrationLogLevel.Info, allText);
        searchModel.AvailableEntityTypes = await PrepareEnumItemsAsync(WixEntityType.Product, allText);

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationLog/List.cshtml", searchModel);
    }

    /// <summary>
    /// Returns log lines as JSON for the searchable administration grid
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        //the filter dates are in the admin's time zone, the log in UTC; the "to" date takes in its whole day
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        DateTime? createdFromUtc = searchModel.CreatedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
            : null;
        DateTime? createdToUtc = searchModel.CreatedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value.Date.AddDays(1), timeZone)
            : null;

        // The run id gets the same above-zero-or-null treatment as in List, while the step, level
        // and entity ids go through as posted. The grid counts pages from 1 and the service takes
        // a 0-based index, so grid page 1 is asked for as index 0.
        var logs = await _logService.SearchAsync(createdFromUtc, createdToUtc,
            searchModel.RunId > 0 ? searchModel.RunId : null,
            searchModel.StepTypeId,
            searchModel.LogLevelId,
            searchModel.EntityTypeId,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // PrepareToGridAsync takes the paged list for the totals and this lambda for the rows. A
        // step or entity type id of 0 means the line has none, so it shows an empty text instead
        // of localizing an undefined enum value. Every line has a log level, so that one is always
        // localized.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs, () => logs.SelectAwait(async log => new LogModel
        {
            Id = log.Id,
            RunId = log.RunId,
            StepTypeId = log.StepTypeId,
            StepType = log.StepTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync(log.StepType) : string.Empty,
            LogLevelId = log.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
            EntityTypeId = log.EntityTypeId,
            EntityType = log.EntityTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync(log.EntityType) : string.Empty,
            SourceKey = log.SourceKey,
            NopEntityId = log.NopEntityId,
            Message = log.Message,
            Details = log.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    #endregion
}

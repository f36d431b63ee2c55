/*
 * Admin controller that drives migration runs, which bring data from a remote site into a store.
 * It covers the dashboard, a preview of counts, and starting, pausing, resuming, cancelling,
 * undoing, clearing, deleting and inspecting runs. Each starting action loads per-store settings
 * through the settings service and passes the same guards: a store must be chosen when several
 * exist, the plugin must be enabled, credentials must exist, and the job runner must be idle. It
 * then creates a run record with the run service and hands only the run id to the in-process job
 * runner; if the runner refuses, the new record is deleted again. Status and View read progress
 * back through PrepareProgressModelAsync, and most actions answer with JSON shaped as success,
 * message and runId for the page scripts.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;

using static MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.MigrationSteps;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Migration run management controller
/// </summary>
public class WixMigrationRunController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly IWorkContext _workContext;
    /// <summary>
    /// The runner is asked IsRunningAsync without a store, so any executing run blocks starting,
    /// resuming or undoing for every store.
    /// </summary>
    protected readonly Services.Jobs.MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;

    #endregion

    #region Ctor

    public WixMigrationRunController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        Services.Jobs.MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Gets a plugin-scoped localized resource
    /// </summary>
    protected async Task<string> ResourceAsync(string name)
    {
        // Prefixes the plugin's resource prefix, so callers pass short keys such as
        // "Dashboard.Started".
        return await _localizationService.GetResourceAsync(WixMigrationDefaults.ResourcePrefix + name);
    }

    /// <summary>
    /// Builds localized not configured message
    /// </summary>
    protected async Task<string> NotConfiguredMessageAsync(WixMigrationSettings settings)
    {
        // Delegates to the settings service and passes the loaded settings, so the message can
        // reflect the settings that failed the credentials check.
        return await _settingsService.GetNotConfiguredMessageAsync(settings);
    }

    /// <summary>
    /// Checks whether order number prefix is empty
    /// </summary>
    protected static bool HasEmptyOrderNumberPrefix(WixMigrationSettings settings)
    {
        // True only when orders keep the remote order number and no prefix is set; in any other
        // mode the prefix is ignored. Callers only use this to add a warning and never block a run
        // on it.
        return settings.OrderNumberMode is OrderNumberMode.WixNumber && string.IsNullOrWhiteSpace(settings.OrderNumberPrefix);
    }

    /// <summary>
    /// Applies order date range from the model (admin time converted to UTC)
    /// </summary>
    protected async Task ApplyOrderDatesAsync(WixMigrationSettings settings, StartRunModel model)
    {
        // The admin enters dates in their own time zone, so that zone is read once and used for
        // both ends of the range.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // The start date is converted as entered, time part included; a missing value clears the
        // lower bound.
        settings.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, timeZone)
            : null;

        // The end date is made an exclusive bound: the time part is dropped and one day is added,
        // so picking day 10 yields midnight at the start of day 11, and every order on day 10
        // falls inside. Only the passed settings object is changed; nothing in this controller
        // saves it, so the range reaches a run only through the options JSON built afterwards.
        settings.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value.Date.AddDays(1), timeZone)
            : null;
    }

    /// <summary>
    /// Builds JSON action result
    /// </summary>
    protected IActionResult JsonResult(bool success, string message, int runId = 0)
    {
        // Serializes as success, message and runId; a runId of 0 means no run is involved.
        return Json(new { success, message, runId });
    }

    /// <summary>
    /// Converts a UTC date to a localized string
    /// </summary>
    protected async Task<string> FormatDateAsync(DateTime? utc)
    {
        // A missing date becomes an empty string, so the JSON field is present but blank.
        if (!utc.HasValue)
            return string.Empty;

        // Converts from UTC into the current user's time zone before formatting. In the fixed
        // pattern, ':' is the culture's time separator, so the output can vary slightly with the
        // current culture.
        var local = await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc);

        return local.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Gets the active store scope and the store the migration operates on
    /// </summary>
    protected async Task<(int StoreScope, int TargetStoreId)> GetStoresAsync()
    {
        // A scope of 0 is the all-stores configuration. The settings service maps the scope to the
        // store the migration works on, which is why callers check for scope 0 with several stores
        // on their own.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var targetStoreId = await _settingsService.GetTargetStoreIdAsync(storeScope);

        return (storeScope, targetStoreId);
    }

    /// <summary>
    /// Prepares progress view model for run id
    /// </summary>
    protected async Task<RunProgressModel> PrepareProgressModelAsync(MigrationRun run)
    {
        // A run counts as stale only when its stored status is Running, it is past the stale
        // threshold, and the runner reports it is not executing it. Because of short-circuiting,
        // the runner is queried only when the first two hold. A stale run is shown as Interrupted
        // without its stored status being changed.
        var staleAfter = await GetStaleAfterAsync();
        var isStale = run.Status == MigrationRunStatus.Running
            && MigrationRunService.IsStale(run, staleAfter)
            && !await _jobRunner.IsExecutingAsync(run, staleAfter);
        var isFinal = MigrationRunService.IsFinal(run);
        var store = await _storeService.GetStoreByIdAsync(run.StoreId);

        // Action flags: pause needs a live Running run with no pending pause; resume needs a
        // non-stale run in Created, Paused, CompletedWithErrors, Failed or Interrupted; cancel
        // needs a non-final run with no pending cancel; undo here needs a non-final import that is
        // Paused or Interrupted; delete needs a final, stale, Created or Interrupted run. A
        // CurrentStepTypeId of 0 or less shows no step.
        var model = new RunProgressModel
        {
            Id = run.Id,
            StatusId = run.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(isStale ? MigrationRunStatus.Interrupted : run.Status),
            ModeId = run.ModeId,
            Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
            SiteId = run.SiteId,
            StoreName = store?.Name,
            CurrentStep = run.CurrentStepTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync((MigrationStepType)run.CurrentStepTypeId)
                : string.Empty,
            CreatedOn = await FormatDateAsync(run.CreatedOnUtc),
            StartedOn = await FormatDateAsync(run.StartedOnUtc),
            FinishedOn = await FormatDateAsync(run.FinishedOnUtc),
            LastError = run.LastError,
            IsStale = isStale,
            IsFinal = isFinal,
            PauseRequested = run.PauseRequested,
            CancelRequested = run.CancelRequested,
            CanPause = run.Status == MigrationRunStatus.Running && !isStale && !run.PauseRequested,
            CanResume = !isStale && run.Status is MigrationRunStatus.Created or MigrationRunStatus.Paused
                or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed or MigrationRunStatus.Interrupted,
            CanCancel = !isFinal && !run.CancelRequested,
            CanUndo = run.Mode == MigrationRunMode.Import && !isFinal
                && run.Status is MigrationRunStatus.Paused or MigrationRunStatus.Interrupted,
            CanDelete = isFinal || isStale || run.Status is MigrationRunStatus.Created or MigrationRunStatus.Interrupted,
            SummaryJson = run.SummaryJson,
            StagingRows = await _stagingService.CountAsync(run.Id)
        };

        // Elapsed time is shown only once the run has started.
        if (run.StartedOnUtc.HasValue)
        {
            // The end point is the finish time; failing that, the current time for a Running run,
            // otherwise the last heartbeat, then the last update. For example, a run started at
            // 10:00 and paused with its last heartbeat at 10:45 shows 00:45:00.
            var finished = run.FinishedOnUtc ?? (run.Status == MigrationRunStatus.Running
                ? DateTime.UtcNow
                : run.HeartbeatUtc ?? run.UpdatedOnUtc);

            var span = finished - run.StartedOnUtc.Value;

            // Spans of a day or more get a day prefix, since hh alone would drop whole days: 1
            // day, 2 h, 3 min and 4 s gives "1.02:03:04".
            model.Elapsed = span.TotalDays >= 1
                ? span.ToString(@"d\.hh\:mm\:ss")
                : span.ToString(@"hh\:mm\:ss");
        }

        foreach (var step in await _runService.GetStepsAsync(run.Id))
        {
            // Completed steps always show 100 even when counts disagree. Otherwise processed over
            // extracted is computed in long arithmetic to avoid int overflow, truncated and capped
            // at 100: 250 of 1000 gives 25, 999 of 1000 gives 99, 1100 of 1000 gives 100. Nothing
            // extracted gives 0.
            var percent = step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors
                ? 100
                : step.Extracted > 0
                    ? (int)Math.Min(100, step.Processed * 100L / step.Extracted)
                    : 0;

            model.Steps.Add(new StepProgressModel
            {
                StepTypeId = step.StepTypeId,
                Name = await _localizationService.GetLocalizedEnumAsync(step.StepType),
                StatusId = step.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(step.Status),
                Expected = step.Expected,
                Extracted = step.Extracted,
                Processed = step.Processed,
                Succeeded = step.Succeeded,
                Updated = step.Updated,
                Skipped = step.Skipped,
                Failed = step.Failed,
                Percent = percent,
                Message = step.Message,
                LastError = step.LastError
            });
        }

        // Only the ten most recent log lines as returned by the log service are shown; the page
        // polls Status for newer ones.
        foreach (var log in await _logService.GetLastAsync(run.Id, count: 10))
        {
            model.LastLogs.Add(new LogLineModel
            {
                Id = log.Id,
                CreatedOn = await FormatDateAsync(log.CreatedOnUtc),
                LevelId = log.LogLevelId,
                Level = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
                Message = log.Message
            });
        }

        // Top errors are gathered only for final runs: up to ten messages, each with its count.
        if (isFinal)
        {
            foreach (var (message, count) in await _logService.GetTopErrorsAsync(run.Id, 10))
                model.TopErrors.Add(new TopErrorModel { Message = message, Count = count });
        }

        return model;
    }

    /// <summary>
    /// Gets stale threshold
    /// </summary>
    protected async Task<TimeSpan> GetStaleAfterAsync()
    {
        // The threshold comes from the store 0 settings, so it is shared by all stores. It is
        // clamped to 1 through 60 minutes, so 0 becomes 1 and 120 becomes 60.
        var settings = await _settingsService.LoadAsync(storeId: 0);
        var minutes = Math.Clamp(settings.StaleAfterMinutes, 1, 60);

        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Prepares a run for resume
    /// </summary>
    protected async Task PrepareResumeAsync(MigrationRun run)
    {
        // Clears the pending pause and cancel requests, the last error and the finish time; with
        // no finish time the progress view measures elapsed time from the heartbeat or the current
        // time again.
        run.CancelRequested = false;
        run.PauseRequested = false;
        run.LastError = null;
        run.FinishedOnUtc = null;

        // Running, CompletedWithErrors and Failed become Interrupted, while Created, Paused and
        // Interrupted keep their status. Completed and Cancelled runs never get here because
        // Resume rejects them first.
        if (run.Status is MigrationRunStatus.Running or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed)
            run.Status = MigrationRunStatus.Interrupted;

        // The runner receives only the run id, so these changes must be stored before it starts.
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Creates a run and starts executing it in-process
    /// </summary>
    protected async Task<MigrationRun> CreateAndStartAsync(int storeId, MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps, string? optionsJson)
    {
        // Site id and URL are normalized and stored on the run at creation, together with the
        // current admin's customer id, so the run keeps the site it was started against.
        var settings = await _settingsService.LoadAsync(storeId);
        var customer = await _workContext.GetCurrentCustomerAsync();

        var run = await _runService.CreateRunAsync(
            storeId,
            MigrationSettingsService.NormalizeSiteId(settings.SiteId),
            MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl),
            mode,
            steps,
            optionsJson,
            customer.Id);

        // When the runner refuses to start, the run just created is deleted so no unexecuted
        // Created record remains, and null is returned; every caller reports that as a migration
        // already running.
        if (await _jobRunner.TryStartAsync(run.Id))
            return run;

        await _runService.DeleteRunAsync(run);

        return null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Dashboard page
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Index()
    {
        // The dashboard reflects the target store, which may differ from the raw scope; the scope
        // is still kept to warn when all stores are selected.
        var (storeScope, targetStoreId) = await GetStoresAsync();
        var settings = await _settingsService.LoadAsync(targetStoreId);
        var stores = await _storeService.GetAllStoresAsync();

        // ChooseStoreWarning is set only for the all-stores scope with more than one store. Stored
        // UTC order dates are converted back to the user's time so the date pickers show what was
        // entered.
        var model = new DashboardModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            TargetStoreId = targetStoreId,
            TargetStoreName = stores.FirstOrDefault(store => store.Id == targetStoreId)?.Name,
            ChooseStoreWarning = storeScope == 0 && stores.Count > 1,
            Enabled = settings.Enabled,
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            SiteId = MigrationSettingsService.NormalizeSiteId(settings.SiteId),
            OrdersFromDate = settings.OrdersFromDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
                : null,
            OrdersToDate = settings.OrdersToDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
                : null
        };

        model.RunSearch.StoreId = targetStoreId;
        // Sets the grid page size on the search model used by the run list grid.
        model.RunSearch.SetGridPageSize();

        // The connection is checked only when credentials exist; the settings service may return a
        // cached result. Any exception becomes ConnectionError so the page still renders.
        if (model.IsConfigured)
        {
            try
            {
                model.Connection = await _settingsService.GetCachedConnectionAsync(
                    settings, targetStoreId, HttpContext.RequestAborted);

                if (!model.Connection.Success)
                    model.ConnectionError = model.Connection.Error;
            }
            catch (Exception exception)
            {
                model.ConnectionError = exception.Message;
            }
        }

        // Per-step unavailability reasons are used only from a successful connection; otherwise
        // every selectable step stays enabled.
        var unavailableStepReasons = model.Connection?.Success == true
            ? model.Connection.UnavailableStepReasons
            : null;

        foreach (var stepType in GetSelectableSteps())
        {
            // A step is disabled when the reasons map has an entry keyed by its numeric step type
            // id.
            var disabledReason = unavailableStepReasons != null
                && unavailableStepReasons.TryGetValue((int)stepType, out var reason)
                    ? reason
                    : null;

            // The count is null without a connection or without a matching entry, leaving Expected
            // empty and AtLeast false.
            var count = model.Connection?.Counts.FirstOrDefault(item => item.StepTypeId == (int)stepType);

            // A step starts selected only when the settings select it and it is not disabled, so a
            // disabled step is never preselected.
            model.Steps.Add(new StepSelectionModel
            {
                StepTypeId = (int)stepType,
                Name = await _localizationService.GetLocalizedEnumAsync(stepType),
                Description = await ResourceAsync($"Step.Description.{stepType}"),
                Selected = IsSelectedBySettings(settings, stepType) && disabledReason is null,
                Expected = count?.Count,
                AtLeast = count?.AtLeast ?? false,
                Disabled = disabledReason is not null,
                DisabledReason = disabledReason is not null
                    ? string.Format(await ResourceAsync("Dashboard.StepDisabled"), disabledReason)
                    : null
            });
        }

        // A latest run id of 0 means the store has no runs yet.
        var latestRun = await _runService.GetLatestRunAsync(targetStoreId);
        model.LatestRunId = latestRun?.Id ?? 0;

        // True only when the runner is busy and some Running record belongs to another store;
        // Running records of this store do not count.
        model.OtherRunExecuting = await _jobRunner.IsRunningAsync()
            && (await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
                .Any(run => run.StoreId != targetStoreId);

        // A disabled plugin still shows the dashboard, only with a warning; Start refuses to run
        // in that state.
        if (!settings.Enabled)
        {
            _notificationService.WarningNotification(
                await ResourceAsync("Dashboard.DisabledWarning"));
        }

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRun/Index.cshtml", model);
    }

    /// <summary>
    /// Preview entity counts available to migrate
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Preview(StartRunModel model)
    {
        // Unlike Start, preview does not check the store scope or the enabled flag; it only needs
        // credentials.
        var (_, targetStoreId) = await GetStoresAsync();
        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await NotConfiguredMessageAsync(settings));

        // Order dates from the form are applied first so the counts respect the chosen order
        // range.
        await ApplyOrderDatesAsync(settings, model);

        try
        {
            var site = await _settingsService.GetSiteInfoAsync(settings, HttpContext.RequestAborted);
            var counts = await _settingsService.BuildCountsAsync(site);
            // Entries with a step type id of 0 or less are left out. This response has counts and
            // warning rather than a message.
            var values = counts
                .Where(count => count.StepTypeId > 0)
                .Select(count => new { stepTypeId = count.StepTypeId, count = count.Count, atLeast = count.AtLeast, error = count.Error });

            var warning = HasEmptyOrderNumberPrefix(settings)
                ? await ResourceAsync("Dashboard.OrderNumberPrefixEmptyWarning")
                : null;

            return Json(new { success = true, counts = values, warning });
        }
        catch (Exception exception)
        {
            // Any failure while reading the site is returned as the exception message with success
            // false.
            return JsonResult(false, exception.Message);
        }
    }

    /// <summary>
    /// Starts a new migration run with selected steps on a server worker
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Start(StartRunModel model)
    {
        var (storeScope, targetStoreId) = await GetStoresAsync();

        // With the all-stores scope and several stores, no run is started until a store is chosen.
        if (storeScope == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            var warning = await ResourceAsync("Dashboard.ChooseOrDefaultStore");
            return JsonResult(false, warning);
        }

        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!settings.Enabled)
        {
            var disabled = await ResourceAsync("Dashboard.DisabledByConfiguration");
            return JsonResult(false, disabled);
        }

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await NotConfiguredMessageAsync(settings));

        var selectable = GetSelectableSteps();
        // A missing list becomes empty. Ids are cast to the step enum, which never throws, and
        // then kept only when selectable, so unknown or non-selectable ids are dropped; duplicates
        // are removed while submitted order is kept. If 3 is selectable and 99 is not, [3, 3, 99]
        // becomes [3].
        var steps = (model.Steps ?? []).Select(id => (MigrationStepType)id).Where(selectable.Contains).Distinct().ToList();

        if (!steps.Any())
        {
            var warning = await ResourceAsync("Dashboard.NoStepsSelected");
            return JsonResult(false, warning);
        }

        // Early check for a clear message; CreateAndStartAsync still handles a refused start
        // afterwards.
        if (await _jobRunner.IsRunningAsync())
        {
            var warning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");
            return JsonResult(false, warning);
        }

        await ApplyOrderDatesAsync(settings, model);

        var optionsJson = MigrationSettingsService.ToOptionsJson(settings);
        // A dry run uses Preview mode, otherwise Import; the options JSON already carries the
        // order range applied above.
        var run = await CreateAndStartAsync(targetStoreId, model.DryRun ? MigrationRunMode.Preview : MigrationRunMode.Import, steps, optionsJson);

        if (run == null)
        {
            var error = await ResourceAsync("Dashboard.MigrationAlreadyRunning");
            return JsonResult(false, error);
        }

        var started = await ResourceAsync("Dashboard.Started");
        var message = string.Format(started, run.Id);

        // The empty-prefix warning is appended on a new line only when orders are among the
        // selected steps.
        if (steps.Contains(MigrationStepType.Orders) && HasEmptyOrderNumberPrefix(settings))
        {
            var warning = await ResourceAsync("Dashboard.OrderNumberPrefixEmptyWarning");
            message += "\n" + warning;
        }

        return JsonResult(true, message, run.Id);
    }

    /// <summary>
    /// Progress page JSON
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Status(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // A missing run returns notFound rather than a success flag, so the page script can tell
        // it apart from a progress model.
        if (run == null)
            return Json(new { notFound = true });

        var model = await PrepareProgressModelAsync(run);

        return Json(model);
    }

    /// <summary>
    /// Pauses a running migration at the nearest safe level
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Pause(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only a stored status of Running is accepted; a null run fails the pattern too. A stale
        // Running run is still accepted here.
        if (run is not { Status: MigrationRunStatus.Running })
        {
            var warning = await ResourceAsync("Dashboard.NothingToPause");
            return JsonResult(false, warning);
        }

        // Only records the pause request; the run's status is not changed in this action.
        await _runService.SetRequestsAsync(run.Id, pause: true);

        var requested = await ResourceAsync("Dashboard.PauseRequested");
        return JsonResult(true, requested, run.Id);
    }

    /// <summary>
    /// Resumes a paused, failed or interrupted migration on this server
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Resume(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Missing, Completed and Cancelled runs are all answered with the same not-found message.
        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
        {
            var warning = await ResourceAsync("Dashboard.RunNotFound");
            return JsonResult(false, warning);
        }

        if (await _jobRunner.IsRunningAsync())
        {
            var warning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");
            return JsonResult(false, warning);
        }

        // The run is prepared and saved before the runner starts. If the start is refused below,
        // the prepared state, possibly Interrupted, is kept and not rolled back.
        await PrepareResumeAsync(run);

        if (await _jobRunner.TryStartAsync(run.Id))
        {
            var resumed = await ResourceAsync("Dashboard.Resumed");
            return JsonResult(true, string.Format(resumed, run.Id), run.Id);
        }

        var already = await ResourceAsync("Dashboard.MigrationAlreadyRunning");

        return JsonResult(false, already, run.Id);
    }

    /// <summary>
    /// Cancels a migration run
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Cancel(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Final runs cannot be cancelled and get the not-found message.
        if (run == null || MigrationRunService.IsFinal(run))
        {
            var warning = await ResourceAsync("Dashboard.RunNotFound");
            return JsonResult(false, warning);
        }

        var staleAfter = await GetStaleAfterAsync();

        // A run the runner is executing within the stale window is flagged for cancel and the
        // runner is told to cancel it; any other run, such as a Paused, Created or stale one, is
        // marked cancelled directly. Both paths answer with the same message.
        if (await _jobRunner.IsExecutingAsync(run, staleAfter))
        {
            await _runService.SetRequestsAsync(run.Id, cancel: true);
            await _jobRunner.CancelAsync(run, staleAfter);
        }
        else
            await _runService.MarkCancelledAsync(run.Id);

        var requested = await ResourceAsync("Dashboard.CancelRequested");
        return JsonResult(true, requested, run.Id);
    }

    /// <summary>
    /// JSON run list used by the grid
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunList(RunSearchModel searchModel)
    {
        //get migration runs
        var runs = await _runService.SearchRunsAsync(storeId: searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);

        //get stores to resolve names
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        //prepare list model
        var model = await new RunListModel().PrepareToGridAsync(searchModel, runs, () =>
            runs.SelectAwait(async run =>
            {
                // Steps are loaded per run, one query for each row on the page. The summary leaves
                // out the Site step and shows succeeded plus updated over extracted, with failures
                // appended, for example "Name: 40/50, 2 !".
                var steps = await _runService.GetStepsAsync(run.Id);
                var stepsSummary = string.Join(", ", await steps
                    .Where(step => step.StepType != MigrationStepType.Site)
                    .SelectAwait(async step =>
                    {
                        var name = await _localizationService.GetLocalizedEnumAsync(step.StepType);
                        return $"{name}: {step.Succeeded + step.Updated}/{step.Extracted}"
                            + (step.Failed > 0 ? $", {step.Failed} !" : string.Empty);
                    })
                    .ToListAsync());

                // In the grid, undo is offered for final import runs, unlike the progress model,
                // which offers it for non-final Paused or Interrupted imports. Delete needs a
                // final run here, and a store that no longer exists leaves StoreName null.
                var isFinal = MigrationRunService.IsFinal(run);

                return new RunModel
                {
                    Id = run.Id,
                    ModeId = run.ModeId,
                    Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
                    StatusId = run.StatusId,
                    Status = await _localizationService.GetLocalizedEnumAsync(run.Status),
                    StoreName = stores.GetValueOrDefault(run.StoreId),
                    SiteId = run.SiteId,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(run.CreatedOnUtc, DateTimeKind.Utc),
                    StartedOn = run.StartedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(run.StartedOnUtc.Value, DateTimeKind.Utc) : null,
                    FinishedOn = run.FinishedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(run.FinishedOnUtc.Value, DateTimeKind.Utc) : null,
                    StepsSummary = stepsSummary,
                    MachineName = run.MachineName,
                    CanUndo = run.Mode == MigrationRunMode.Import && isFinal,
                    CanDelete = isFinal
                };
            }));

        return Json(model);
    }

    /// <summary>
    /// Details page
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // An unknown id goes back to the dashboard instead of an error page.
        if (run == null)
            return RedirectToAction(nameof(Index));

        var model = await PrepareProgressModelAsync(run);

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRun/View.cshtml", model);
    }

    /// <summary>
    /// Undoes a previous import run on this server
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Undo(int id, bool hardDelete = false)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Undo is refused for a missing run, a non-import run, or a run whose stored status is
        // Running, even a stale one.
        if (run == null || run.Mode != MigrationRunMode.Import || run.Status == MigrationRunStatus.Running)
        {
            var error = await ResourceAsync("Dashboard.UndoUnavailable");
            return JsonResult(false, error);
        }

        if (await _jobRunner.IsRunningAsync())
        {
            var warning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");
            return JsonResult(false, warning);
        }

        var settings = await _settingsService.LoadAsync(run.StoreId);
        // Options start from the original run's store settings rather than the current scope, and
        // then get the run to undo and the hard-delete choice.
        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(settings));
        options["UndoRunId"] = run.Id;
        options["HardDelete"] = hardDelete;

        // Undo is itself a new run in Undo mode with a single Undo step, so it is tracked, paused
        // and cancelled like any other run.
        var undoRun = await CreateAndStartAsync(run.StoreId, MigrationRunMode.Undo, [MigrationStepType.Undo], options.ToString());

        if (undoRun != null)
        {
            var started = await ResourceAsync("Dashboard.UndoStarted");
            // The message gets the original run id first and the new undo run id second.
            return JsonResult(true, string.Format(started, run.Id, undoRun.Id), undoRun.Id);
        }

        var alreadyRunning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");

        return JsonResult(false, alreadyRunning);
    }

    /// <summary>
    /// Undoes all Wix import done for the store on this server
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UndoAll(bool hardDelete = false)
    {
        var (storeScope, targetStoreId) = await GetStoresAsync();

        if (storeScope == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            var warning = await ResourceAsync("Dashboard.ChooseOrDefaultStore");
            return JsonResult(false, warning);
        }

        if (await _jobRunner.IsRunningAsync())
        {
            var warning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");
            return JsonResult(false, warning);
        }

        var settings = await _settingsService.LoadAsync(targetStoreId);
        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(settings));
        // UndoRunId is 0 here, where Undo passes a real run id; the Undo step receives it through
        // the options.
        options["UndoRunId"] = 0;
        options["HardDelete"] = hardDelete;

        var undoRun = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Undo, [MigrationStepType.Undo], options.ToString());

        if (undoRun != null)
        {
            var started = await ResourceAsync("Dashboard.UndoAllStarted");
            return JsonResult(true, string.Format(started, undoRun.Id), undoRun.Id);
        }

        var alreadyRunning = await ResourceAsync("Dashboard.MigrationAlreadyRunning");

        return JsonResult(false, alreadyRunning);
    }

    /// <summary>
    /// Starts a run that clears the data created by the plugin for the store
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearStore()
    {
        // This action is a form post, so failures are shown as notifications with a redirect to
        // the dashboard rather than as JSON.
        var (storeScope, targetStoreId) = await GetStoresAsync();

        if (storeScope == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Dashboard.ChooseOrDefaultStore"));
            return RedirectToAction(nameof(Index), "WixMigrationRun", new { area = "Admin" });
        }

        if (await _jobRunner.IsRunningAsync())
        {
            _notificationService.ErrorNotification(await ResourceAsync("Dashboard.MigrationAlreadyRunning"));
            return RedirectToAction(nameof(Index), "WixMigrationRun", new { area = "Admin" });
        }

        var settings = await _settingsService.LoadAsync(targetStoreId);
        var optionsJson = MigrationSettingsService.ToOptionsJson(settings);
        // The clear runs as a normal tracked run in Clear mode with a single Clear step.
        var run = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Clear, [MigrationStepType.Clear], optionsJson);

        if (run == null)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Dashboard.MigrationAlreadyRunning"));
            return RedirectToAction(nameof(Index), "WixMigrationRun", new { area = "Admin" });
        }

        _notificationService.SuccessNotification(string.Format(await ResourceAsync("Dashboard.ClearStarted"), run.Id));

        // On success the browser goes to the new run's details page so its progress can be
        // watched.
        return RedirectToAction(nameof(View), new { id = run.Id });
    }

    /// <summary>
    /// Deletes a finished migration run with its logs
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run == null)
        {
            var notFound = await ResourceAsync("Dashboard.RunNotFound");
            return JsonResult(false, notFound);
        }

        // Deletion is refused only when the run is Running and the runner is actually executing
        // it, so stale Running runs can be removed.
        if (run.Status == MigrationRunStatus.Running
            && await _jobRunner.IsExecutingAsync(run, await GetStaleAfterAsync()))
        {
            var running = await ResourceAsync("Dashboard.RunStillRunning");
            return JsonResult(false, running);
        }

        // Staging rows and logs are removed before the run record, so none are left belonging to a
        // removed run.
        await _stagingService.DeleteByRunAsync(run.Id);
        await _logService.DeleteByRunAsync(run.Id);
        await _runService.DeleteRunAsync(run);

        var deleted = await ResourceAsync("Dashboard.RunDeleted");
        return JsonResult(true, deleted);
    }

    /// <summary>
    /// Deletes staging rows of a finished migration run
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteStaging(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only final runs may lose their staging rows.
        if (run == null || !MigrationRunService.IsFinal(run))
        {
            var warning = await ResourceAsync("Dashboard.StagingNotDeletable");
            return JsonResult(false, warning);
        }

        var deleted = await _stagingService.DeleteByRunAsync(run.Id);
        var message = await ResourceAsync("Dashboard.StagingDeleted");

        // The number of deleted staging rows is put into the message.
        return JsonResult(true, string.Format(message, deleted));
    }

    /// <summary>
    /// Downloads run summary JSON
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DownloadSummary(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // A missing run or an empty summary returns to the dashboard instead of an empty file.
        if (run == null || string.IsNullOrEmpty(run.SummaryJson))
            return RedirectToAction(nameof(Index));

        // The summary is sent as UTF-8 bytes, which GetBytes writes without a byte order mark, and
        // the file name carries the run id.
        return File(System.Text.Encoding.UTF8.GetBytes(run.SummaryJson),
            "application/json", $"wix-migration-run-{run.Id}.json");
    }

    #endregion
}

/*
 * Drives one stored migration run to a final status and a JSON summary. RunAsync loads the run and
 * builds a MigrationContext. Undo and Clear runs are handed to their services. Import runs walk an
 * ordered list of steps, and each step goes through the extract, load and post-load phases of the
 * IEntityMigrator registered for its step type. Every status change on a step or run is written
 * through MigrationRunService. Exceptions coming out of the steps decide whether the run ends
 * paused, cancelled, interrupted, failed, completed with errors or completed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// The context's Steps dictionary and current Step field are shared state: RunAsync fills them, and
/// RunStepAsync and EnsureProductsExtractedAsync switch Step while they work.
/// </summary>
public class MigrationEngine
{
    /// <summary>
    /// Only PrimaryStoreCurrencyId is read from these settings, in PrepareContextAsync.
    /// </summary>
    protected readonly CurrencySettings _currencySettings;
    protected readonly IHostApplicationLifetime _applicationLifetime;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly IStoreService _storeService;
    /// <summary>
    /// Looked up by StepType in GetMigrator; when two migrators share a step type, the first one in
    /// the sequence is used.
    /// </summary>
    protected readonly IEnumerable<IEntityMigrator> _migrators;
    protected readonly MigrationClearService _clearService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly MigrationUndoService _undoService;

    /// <summary>
    /// If one of these steps fails, the exception is rethrown and the whole run ends as Failed. If
    /// any other step fails, the run continues and can at best finish as CompletedWithErrors.
    /// </summary>
    protected static readonly HashSet<MigrationStepType> _criticalSteps =
    [
        MigrationStepType.Site,
        MigrationStepType.Locations,
        MigrationStepType.Categories,
        MigrationStepType.Brands,
        MigrationStepType.Products,
        MigrationStepType.Customers,
        MigrationStepType.Orders
    ];

    public MigrationEngine(
        CurrencySettings currencySettings,
        IHostApplicationLifetime applicationLifetime,
        ICurrencyService currencyService,
        ILanguageService languageService,
        IStoreService storeService,
        IEnumerable<IEntityMigrator> migrators,
        MigrationClearService clearService,
        MigrationLogService logService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        MigrationUndoService undoService)
    {
        _currencySettings = currencySettings;
        _applicationLifetime = applicationLifetime;
        _currencyService = currencyService;
        _languageService = languageService;
        _storeService = storeService;
        _migrators = migrators;
        _clearService = clearService;
        _logService = logService;
        _redirectService = redirectService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _undoService = undoService;
    }

    /// <summary>
    /// The current step type is passed as null when no step is active, such as before the first
    /// step or during undo and clear runs.
    /// </summary>
    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string? details = null) =>
        _logService.LogAsync(context.Settings, context.Run.Id, context.Step?.StepType,
            level, message, details);

    /// <summary>
    /// The stored cancel and pause flags are copied onto this object before the write, so a request
    /// recorded elsewhere is not overwritten by stale in-memory values.
    /// </summary>
    protected async Task SaveRunAsync(MigrationRun run)
    {
        (run.CancelRequested, run.PauseRequested) = await _runService.GetRequestsAsync(run.Id);
        run.HeartbeatUtc = DateTime.UtcNow;
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// The enum's numeric order is the execution order. Site is always first and appears once, even
    /// when it was not selected. Undo and Clear are never included. For example, if Categories has
    /// a lower value than Orders and only those two are selected, the result is Site, Categories,
    /// Orders.
    /// </summary>
    protected static IList<MigrationStepType> GetStepOrder(MigrationRun run)
    {
        var types = Enum.GetValues<MigrationStepType>()
            .Where(type => type != MigrationStepType.Site &&
                type != MigrationStepType.Undo &&
                type != MigrationStepType.Clear &&
                MigrationRunService.HasStep(run, type))
            .OrderBy(type => (int)type)
            .ToList();
        types.Insert(0, MigrationStepType.Site);
        return types;
    }

    protected async Task PrepareContextAsync(MigrationContext context)
    {
        // If the run's store id finds no store, the store with the lowest DisplayOrder is used;
        // TargetStore is null only when there are no stores at all.
        context.TargetStore = await _storeService.GetStoreByIdAsync(context.Run.StoreId) ??
            (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).FirstOrDefault();
        context.Languages = await _languageService.GetAllLanguagesAsync(true);
        // The default language falls back in this order: the store's default language, then the
        // first published language, then any language, then null.
        context.DefaultLanguage = context.Languages.FirstOrDefault(language => language.Id == context.TargetStore?.DefaultLanguageId)
            ?? context.Languages.FirstOrDefault(language => language.Published)
            ?? context.Languages.FirstOrDefault();
        context.PrimaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null, so a step with no migrator fails
    /// like any other step error.
    /// </summary>
    protected IEntityMigrator GetMigrator(MigrationStepType stepType) =>
        _migrators.FirstOrDefault(migrator => migrator.StepType == stepType) ??
        throw new InvalidOperationException($"No migrator is registered for {stepType}");

    /// <summary>
    /// Only steps that ended CompletedWithErrors, Failed or Cancelled are reset. Completed and
    /// Skipped steps keep their state, so RunStepAsync passes over them on resume.
    /// </summary>
    protected virtual async Task PrepareResumeAsync(MigrationContext context)
    {
        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            if (step.Status is not (MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed or MigrationStepStatus.Cancelled))
            {
                continue;
            }

            // A step that reports extracted records but has no staging rows left lost its rows to
            // a purge. Its counters are zeroed because they described rows that no longer exist.
            var rowsDeleted = step.Extracted > 0 && await _stagingService.CountAsync(context.Run.Id, step.StepType) == 0;
            if (rowsDeleted)
            {
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Staging rows for {step.StepType} were removed after staging cache purge. Re-extracting step.");

                step.Processed = 0;
                step.Succeeded = 0;
                step.Updated = 0;
                step.Skipped = 0;
                step.Failed = 0;
            }

            // The && binds tighter than ||, so this reads as rowsDeleted || (not
            // CompletedWithErrors && Processed == 0). Such steps restart from scratch as Pending,
            // with staging, cursor and counts cleared, so extraction runs again.
            if (rowsDeleted || step.Status != MigrationStepStatus.CompletedWithErrors && step.Processed == 0)
            {
                await _stagingService.DeleteStepAsync(context.Run.Id, step.StepType);
                step.Status = MigrationStepStatus.Pending;
                step.Extracted = 0;
                step.ExtractCursor = null;
                step.LastStagingId = 0;
            }
            else
            {
                // Otherwise the failed staging rows are reset, and the count of reset rows comes
                // off Failed and Processed, clamped at zero. For example, Failed 5, Processed 40
                // and reset 5 give Failed 0 and Processed 35. Loading status makes RunStepAsync
                // skip extraction, and LastStagingId 0 makes loading start over from the first
                // row.
                var reset = await _stagingService.ResetFailedAsync(context.Run.Id, step.StepType);
                step.Failed = Math.Max(0, step.Failed - reset);
                step.Processed = Math.Max(0, step.Processed - reset);
                step.LastStagingId = 0;
                step.Status = MigrationStepStatus.Loading;
            }

            step.LastError = null;
            step.FinishedOnUtc = null;
            await _runService.UpdateStepAsync(step);
        }
    }

    /// <summary>
    /// Returns without doing anything unless a Products step exists and is still Pending or
    /// Extracting, so products already extracted are not fetched again.
    /// </summary>
    protected async Task EnsureProductsExtractedAsync(MigrationContext context)
    {
        if (!context.Steps.TryGetValue(MigrationStepType.Products, out var step) ||
            step.Status is not (MigrationStepStatus.Pending or MigrationStepStatus.Extracting))
        {
            return;
        }

        var current = context.Step;
        // The migrator works on context.Step, so the Products step is swapped in. The finally
        // block puts the caller's step back even when extraction throws.
        context.Step = step;
        try
        {
            await GetMigrator(MigrationStepType.Products).ExtractAsync(context);
        }
        finally
        {
            context.Step = current;
        }
    }

    protected async Task LogSamplesAsync(MigrationContext context)
    {
        // Up to ten times the sample size is fetched in total. It is then grouped by entity type,
        // and each group contributes at most DryRunSamples rows.
        var samples = await _stagingService.GetSamplesAsync(context.Run.Id, context.Step.StepType, null, WixMigrationDefaults.DryRunSamples * 10);
        var options = new JsonSerializerOptions { WriteIndented = true };
        foreach (var group in samples.GroupBy(row => row.EntityType))
        {
            var sample = new JsonArray();
            foreach (var row in group.Take(WixMigrationDefaults.DryRunSamples))
            {
                try
                {
                    // Rows whose stored text is not valid JSON are added as a plain string, so one
                    // bad row does not stop the samples being logged.
                    sample.Add(JsonNode.Parse(row.Json));
                }
                catch (JsonException)
                {
                    sample.Add(row.Json);
                }

                // Keep the logged body within its length limit by removing the overflowing sample.
                if (sample.Count > 1 && sample.ToJsonString(options).Length > WixMigrationDefaults.MaxLoggedBodyLength)
                {
                    sample.RemoveAt(sample.Count - 1);
                    break;
                }
            }

            // The count comes from staging for this one entity type, not from the capped sample,
            // so it can be larger than the number of rows shown.
            var staged = await _stagingService.CountAsync(context.Run.Id, context.Step.StepType, new[] { group.Key });
            await LogAsync(context, MigrationLogLevel.Info, $"Found {staged} {group.Key} staging rows; sample of {sample.Count} rows in details.", sample.ToJsonString(options));
        }
    }

    protected async Task RunStepAsync(MigrationContext context, MigrationStep step)
    {
        // The current step and heartbeat are saved before the status check, so CurrentStepTypeId
        // moves forward even across steps that are already finished.
        context.Step = step;
        context.Run.CurrentStepTypeId = step.StepTypeId;
        await SaveRunAsync(context.Run);

        // Cancelled counts as finished here. PrepareResumeAsync turns Cancelled steps back into
        // Pending or Loading before a resumed run gets this far.
        if (step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped or MigrationStepStatus.Cancelled)
        {
            return;
        }

        var migrator = GetMigrator(step.StepType);
        // Requirements are checked only once site information is available, and never for the Site
        // step itself. A non-empty reason marks the step Skipped without calling the migrator.
        if (context.Site is not null && step.StepType != MigrationStepType.Site)
        {
            var missing = context.Site.GetMissingReason(migrator.Requirements);
            if (!string.IsNullOrEmpty(missing))
            {
                step.Status = MigrationStepStatus.Skipped;
                step.Message = "Skipped: " + missing + " not detected on the source site.";
                step.FinishedOnUtc = DateTime.UtcNow;
                await _runService.UpdateStepAsync(step);
                await LogAsync(context, MigrationLogLevel.Warning, $"{step.StepType}: {step.Message}");
                return;
            }
        }

        // On resume the first start time is kept.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.LastError = null;
        await _runService.UpdateStepAsync(step);

        // Under catalog V1, Brands needs the Products step extracted before its own work runs.
        if (step.StepType is MigrationStepType.Brands && context.CatalogVersion == WixCatalogVersion.V1)
        {
            await EnsureProductsExtractedAsync(context);
        }

        // A resumed step left in Loading skips this and goes straight to loading.
        if (step.Status is MigrationStepStatus.Pending or MigrationStepStatus.Extracting)
        {
            await migrator.ExtractAsync(context);
        }

        // A dry run stops every step except Site after extraction and marks it Completed. Only the
        // Site step continues through load and post-load.
        if (context.IsDryRun && step.StepType != MigrationStepType.Site)
        {
            await LogSamplesAsync(context);
            step.Status = MigrationStepStatus.Completed;
            step.Message = $"Dry run fetched {step.Extracted} records without staging.";
            step.FinishedOnUtc = DateTime.UtcNow;
            await _runService.UpdateStepAsync(step);
            return;
        }

        // Loading runs only from Extracted or Loading, so a step left in any other status after
        // extraction is not loaded.
        if (step.Status is MigrationStepStatus.Extracted or MigrationStepStatus.Loading)
        {
            await migrator.LoadAsync(context);
        }

        // Post-load runs on every path that reaches this point, whether or not loading ran.
        await migrator.PostLoadAsync(context);

        // A final status already set by the migrator is kept. Otherwise any failed record gives
        // CompletedWithErrors.
        if (step.Status is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped))
        {
            step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
        }

        step.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateStepAsync(step);
        // The counts summary goes to the log at Warning level when any record failed.
        if (step.StepType != MigrationStepType.Site && step.Status != MigrationStepStatus.Skipped)
        {
            await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
                $"{step.StepType}: extracted {step.Extracted}, succeeded {step.Succeeded}, updated {step.Updated}, skipped {step.Skipped}, failed {step.Failed}.");
        }
    }

    protected async Task<string> BuildSummaryAsync(MigrationContext context)
    {
        var steps = new JsonArray();
        // Steps are read again from storage, so the summary shows the persisted state rather than
        // only the steps held in the context.
        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            steps.Add(new JsonObject
            {
                ["type"] = step.StepType.ToString(),
                ["status"] = step.Status.ToString(),
                ["expected"] = step.Expected,
                ["extracted"] = step.Extracted,
                ["processed"] = step.Processed,
                ["succeeded"] = step.Succeeded,
                ["updated"] = step.Updated,
                ["skipped"] = step.Skipped,
                ["failed"] = step.Failed,
                ["message"] = step.Message,
                ["lastError"] = step.LastError
            });
        }

        var errors = new JsonArray();
        foreach (var (message, count) in await _logService.GetTopErrorsAsync(context.Run.Id))
        {
            errors.Add(new JsonObject { ["message"] = message, ["count"] = count });
        }

        var result = new JsonObject
        {
            ["runId"] = context.Run.Id,
            ["siteId"] = context.Run.SiteId,
            ["siteUrl"] = context.Run.SiteUrl,
            ["mode"] = context.Run.Mode.ToString(),
            ["status"] = context.Run.Status.ToString(),
            ["startedOnUtc"] = context.Run.StartedOnUtc,
            ["finishedOnUtc"] = context.Run.FinishedOnUtc,
            ["steps"] = steps,
            ["topErrors"] = errors
        };

        // These bag entries are optional and are added only when they exist and have the expected
        // type.
        if (context.Bag.TryGetValue("OrdersCreated", out var created) && created is DateTime oldest)
        {
            result["ordersCreatedTimestampsPreservedFrom"] = oldest;
        }

        if (context.Bag.TryGetValue("UndoDeletedOrders", out var deleted) && deleted is int deletedCount)
        {
            result["undoDeletedOrders"] = deletedCount;
        }

        return result.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public virtual async Task RunAsync(int runId, CancellationToken cancellationToken)
    {
        var run = await _runService.GetRunByIdAsync(runId);
        // Missing, Completed and Cancelled runs are left alone. Failed, Paused and Interrupted
        // runs can be started again, and they count as resumed because StartedOnUtc is already
        // set.
        if (run is null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
        {
            return;
        }

        var settings = await _settingsService.LoadAsync(run.StoreId);
        // The run's own options JSON is layered over the store's saved settings, so a resumed run
        // keeps the options it was started with.
        var context = new MigrationContext
        {
            Run = run,
            Settings = MigrationSettingsService.FromOptionsJson(run.OptionsJson, settings),
            CancellationToken = cancellationToken
        };

        var resumed = run.StartedOnUtc.HasValue;
        var plannedSiteId = MigrationSettingsService.NormalizeSiteId(settings.SiteId);
        // Only a resumed import run with a recorded site is checked. The saved site id is
        // normalized and compared case-insensitively, so a change only in letter case does not
        // fail the run.
        if (resumed && !string.IsNullOrEmpty(run.SiteId) && run.Mode is MigrationRunMode.Import &&
            !string.Equals(run.SiteId, plannedSiteId, StringComparison.OrdinalIgnoreCase))
        {
            run.Status = MigrationRunStatus.Failed;
            run.LastError = $"The saved configuration points to Wix site {plannedSiteId}, but the paused run belongs to {run.SiteId}. Restore matching settings or start a new migration.";
            run.FinishedOnUtc = DateTime.UtcNow;
            await _runService.UpdateRunAsync(run);
            await LogAsync(context, MigrationLogLevel.Error, run.LastError);
            return;
        }

        run.Status = MigrationRunStatus.Running;
        run.StartedOnUtc ??= DateTime.UtcNow;
        run.FinishedOnUtc = null;
        run.LastError = null;
        run.MachineName = Environment.MachineName;
        // The pause request that ended the previous attempt is cleared, so it is not carried into
        // this one.
        run.PauseRequested = false;
        await _runService.UpdateRunAsync(run);

        try
        {
            // Returning from inside the try still runs the finally block, which stamps the finish
            // time, builds the summary and saves the run.
            if (run.Mode == MigrationRunMode.Undo)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed ? "Resuming Wix migration undo." : "Starting Wix migration undo.");
                run.Status = await _undoService.UndoAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;
                await _redirectService.ClearCacheAsync();
                return;
            }

            if (run.Mode == MigrationRunMode.Clear)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed ? "Resuming Wix migration clear." : "Starting Wix migration clear.");
                run.Status = await _clearService.ClearAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;
                return;
            }

            // For Import the message reads "Starting Wix migration from <site>". For other modes
            // the mode name takes the place of "Starting Wix".
            await LogAsync(context, MigrationLogLevel.Info,
                resumed ? "Resuming Wix migration." : (run.Mode == MigrationRunMode.Import ? "Starting Wix" : run.Mode.ToString()) + " migration from " + run.SiteId);
            await PrepareContextAsync(context);
            if (resumed)
            {
                // The resume reset runs on the stored step records before they are loaded into
                // context.Steps below.
                await PrepareResumeAsync(context);
            }

            var order = GetStepOrder(run);
            foreach (var type in order)
            {
                context.Steps[type] = await _runService.GetOrCreateStepAsync(run.Id, type);
            }
            // Forcing Site back to Pending means it is never passed over as finished, so it runs
            // again on every attempt, including resumes.
            context.Steps[MigrationStepType.Site].Status = MigrationStepStatus.Pending;

            var failedOptionalSteps = false;
            foreach (var type in order)
            {
                var step = context.Steps[type];
                // Skipped continues with the next step. Aborted marks the step CompletedWithErrors
                // and stops the loop. Other errors mark the step Failed and are rethrown only for
                // critical steps. Cancellation and pause are left to the outer handlers.
                try
                {
                    await RunStepAsync(context, step);
                }
                catch (MigrationStepSkippedException exception)
                {
                    step.Status = MigrationStepStatus.Skipped;
                    step.Message = exception.Message;
                    step.FinishedOnUtc = DateTime.UtcNow;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Warning, $"{type} skipped: {exception.Message}");
                }
                catch (MigrationStepAbortedException exception)
                {
                    step.Status = MigrationStepStatus.CompletedWithErrors;
                    step.Message = exception.Message;
                    step.FinishedOnUtc = DateTime.UtcNow;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Error, $"{type} aborted, the remaining steps are skipped: {exception.Message}");
                    break;
                }
                catch (Exception exception) when (exception is not OperationCanceledException and not MigrationPausedException)
                {
                    step.Status = MigrationStepStatus.Failed;
                    step.LastError = exception.Message;
                    step.Message = null;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Error, $"{type} failed: {exception.Message}", exception.ToString());
                    if (_criticalSteps.Contains(type))
                    {
                        throw;
                    }

                    failedOptionalSteps = true;
                }

                // After the Site step, under V1, a Products step record is created for Brands when
                // Products was not selected. Then every non-Site step gets its Expected count.
                if (type == MigrationStepType.Site)
                {
                    if (context.CatalogVersion == WixCatalogVersion.V1 &&
                        order.Contains(MigrationStepType.Brands) &&
                        !context.Steps.ContainsKey(MigrationStepType.Products))
                    {
                        context.Steps[MigrationStepType.Products] = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Products);
                    }

                    foreach (var other in context.Steps.Values.Where(item => item.StepType != MigrationStepType.Site))
                    {
                        other.Expected = await GetMigrator(other.StepType).CountAsync(context);
                        await _runService.UpdateStepAsync(other);
                    }
                }
            }

            // V1 can expose Brands without a Products key in the site, but Brands still needs hidden product references.
            if (context.Steps.TryGetValue(MigrationStepType.Products, out var hiddenProducts) &&
                !MigrationRunService.HasStep(run, MigrationStepType.Products) &&
                hiddenProducts.Status is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors))
            {
                // The hidden Products step is marked Skipped unless it finished, so it is not left
                // looking Pending or half done.
                hiddenProducts.Status = MigrationStepStatus.Skipped;
                hiddenProducts.Message = "Skipped: selected only for hidden Wix V1 Brands product references.";
                await _runService.UpdateStepAsync(hiddenProducts);
            }

            var finalSteps = await _runService.GetStepsAsync(run.Id);
            // The run completes cleanly only if no optional step failed and no stored step ended
            // CompletedWithErrors or Failed. That includes a step that was aborted.
            run.Status = !failedOptionalSteps && !finalSteps.Any(step => step.Status is MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed)
                ? MigrationRunStatus.Completed
                : MigrationRunStatus.CompletedWithErrors;
            // The redirect cache is cleared only after an import or undo run finishes. Paused,
            // cancelled and failed runs leave it as it is.
            await _redirectService.ClearCacheAsync();
        }
        catch (MigrationPausedException)
        {
            // FinishedOnUtc stays null for a paused run, which lets a later RunAsync call resume
            // it.
            run.Status = MigrationRunStatus.Paused;
            await LogAsync(context, MigrationLogLevel.Info, "Wix migration paused at the last completed step boundary.");
        }
        catch (OperationCanceledException)
        {
            // A stored cancel request, or a cancelled token while the application is not stopping,
            // counts as a user cancel. Cancellation while the application is stopping counts as an
            // interruption, which can be resumed.
            var (cancelRequested, _) = await _runService.GetRequestsAsync(run.Id);
            if (cancelRequested || context.CancellationToken.IsCancellationRequested && !_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                run.Status = MigrationRunStatus.Cancelled;
                // Only a step that had not reached Completed, CompletedWithErrors or Skipped is
                // marked Cancelled.
                if (context.Step is not null and not { Status: MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped })
                {
                    context.Step.Status = MigrationStepStatus.Cancelled;
                    await _runService.UpdateStepAsync(context.Step);
                }

                await LogAsync(context, MigrationLogLevel.Warning, "Wix migration cancelled.");
            }
            else
            {
                run.Status = MigrationRunStatus.Interrupted;
                run.LastError = "The application stopped while the migration worker was running.";
                await LogAsync(context, MigrationLogLevel.Warning, run.LastError);
            }
        }
        catch (Exception exception)
        {
            // This also catches a critical step's rethrown exception. The loop has already logged
            // that one, so it is only recorded on the run here.
            run.Status = MigrationRunStatus.Failed;
            run.LastError = exception.Message;
        }
        finally
        {
            // Paused and Interrupted runs keep FinishedOnUtc null, so they stay resumable.
            if (run.Status is not (MigrationRunStatus.Paused or MigrationRunStatus.Interrupted))
            {
                run.FinishedOnUtc = DateTime.UtcNow;
            }

            if (run.Status != MigrationRunStatus.Running)
            {
                (run.CancelRequested, _) = await _runService.GetRequestsAsync(run.Id);
                run.PauseRequested = false;
                // If building the summary fails, a small error object is stored instead, so the
                // final run update below still happens.
                try
                {
                    run.SummaryJson = await BuildSummaryAsync(context);
                }
                catch (Exception exception)
                {
                    run.SummaryJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = exception.Message });
                }
            }

            // The run is always saved here, with its final status, timestamps and summary.
            await _runService.UpdateRunAsync(run);
        }
    }
}

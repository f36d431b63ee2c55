using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Services;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Helpers shared by every entity migrator: key-map based get-or-create, store mapping, Ricos conversion,
/// picture downloads and the common load loop skeletons.
/// </summary>
public abstract class EntityMigratorBase : IEntityMigrator
{
    protected readonly MigrationServices _services;

    /// <summary>Root param entry: a child partner's API capped this root's children; items are incomplete.</summary>
    protected const string ChildrenErrorKey = "zendatra_children_error";

    protected EntityMigratorBase(MigrationServices services)
    {
        _services = services;
    }

    public abstract MigrationStepType StepType { get; }

    public virtual IReadOnlyList<StepRequirement> Requirements => MigrationSteps.GetRequirements(StepType);

    public virtual Task<int?> CountAsync(MigrationContext context) => Task.FromResult(context.GetCount(StepType).Total);

    public virtual async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        await EndExtractAsync(context);
    }

    public virtual Task LoadAsync(MigrationContext context) => Task.CompletedTask;

    public virtual Task PostLoadAsync(MigrationContext context) => Task.CompletedTask;

    #region Saving progress

    /// <summary>Persists the step counters. Call after every page / small batch.</summary>
    protected async Task SaveStepAsync(MigrationContext context)
    {
        await _services.RunService.UpdateStepAsync(context.Step);
        await HeartbeatAsync(context);
    }

    /// <summary>Heartbeat + cancel/pause request check (kept in sync with the background run contract).</summary>
    protected async Task HeartbeatAsync(MigrationContext context)
    {
        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        context.Run.CancelRequested = cancelRequested;
        context.Run.PauseRequested = pauseRequested;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.LastHeartbeatUtc = DateTime.UtcNow;
        if (context.Step != null)
            context.Run.CurrentStepTypeId = context.Step.StepTypeId;

        await _services.RunService.UpdateRunAsync(context.Run);
    }

    /// <summary>Throttled heartbeat for long-running extract/load loops that should refresh between saves.</summary>
    protected async Task HeartbeatIfDueAsync(MigrationContext context)
    {
        if (DateTime.UtcNow - context.LastHeartbeatUtc > WixMigrationDefaults.HeartbeatInterval)
            await HeartbeatAsync(context);
    }

    /// <summary>Checks cancel/pause requests between extract pages (throttled) and load batches (forced).</summary>
    protected async Task CheckRequestsAsync(MigrationContext context, bool force = false)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (!force && DateTime.UtcNow - context.LastRequestCheckUtc < TimeSpan.FromSeconds(5))
            return;

        context.LastRequestCheckUtc = DateTime.UtcNow;
        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        if (cancelRequested)
            throw new MigrationCancelledException();
        if (pauseRequested)
            throw new MigrationPausedException();
    }

    /// <summary>Aborts the step when failures exceed the configured threshold.</summary>
    protected static void CheckErrorThreshold(MigrationContext context)
    {
        var step = context.Step;
        var threshold = context.Settings.FailOnErrorThresholdPercent;
        if (threshold >= 100 || step.Processed < WixMigrationDefaults.ErrorThresholdMinimumProcessed)
            return;

        if (step.Failed * 100m / step.Processed > threshold)
            throw new MigrationStepAbortedException(
                $"{step.Failed} of {step.Processed} items failed (threshold {threshold}%).");
    }

    #endregion

    #region Logging shortcuts

    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message,
        string details = null, WixEntityType? entityType = null, string key = null, int nopEntityId = 0)
        => _services.LogService.LogAsync(context.Settings, context.Run.Id, context.Step?.StepType, level, message,
            details, entityType, key, nopEntityId);

    protected Task WarnAsync(MigrationContext context, string message,
        WixEntityType? entityType = null, string key = null, int nopEntityId = 0)
        => LogAsync(context, MigrationLogLevel.Warning, message, entityType: entityType, key: key, nopEntityId: nopEntityId);

    /// <summary>Logs a once-per-run message (deduplicated through the run's "warned once" set).</summary>
    protected async Task WarnOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await WarnAsync(context, message);
    }

    /// <summary>Logs a once-per-run message at Information level.</summary>
    protected async Task InfoOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await LogAsync(context, MigrationLogLevel.Info, message);
    }

    #endregion

    #region Staging

    /// <summary>Marks the step as extracting and resets the progress counters.</summary>
    protected async Task BeginExtractAsync(MigrationContext context)
    {
        var step = context.Step;
        if (step.Status != MigrationStepStatus.Pending)
            return;

        step.Status = MigrationStepStatus.Extracting;
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.Extracted = 0;
        step.ExtractCursor = null;
        step.Message = null;
        await SaveStepAsync(context);
    }

    /// <summary>Marks the step as extracted; <paramref name="extracted"/> overrides the raw count.</summary>
    protected async Task EndExtractAsync(MigrationContext context, int? extracted = null)
    {
        var step = context.Step;
        if (extracted.HasValue)
            step.Extracted = extracted.Value;

        step.Status = MigrationStepStatus.Extracted;
        step.Message = null;
        await SaveStepAsync(context);
    }

    protected static MigrationStaging NewRow(MigrationContext context, WixEntityType entityType, string key,
        string parentKey, int sortOrder, string json, MigrationStepType? stepType = null)
        => new()
        {
            RunId = context.Run.Id,
            StepType = stepType ?? context.Step.StepType,
            EntityType = entityType,
            SourceKey = WixKey.StagingKey(key),
            ParentKey = WixKey.StagingKey(parentKey),
            SortOrder = sortOrder,
            Json = json ?? "{}",
            Status = StagingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };

    /// <summary>Creates the root staging row for a catalog item, or nothing when it has no stable identifier.</summary>
    protected static IList<MigrationStaging> RootRow(MigrationContext context, WixEntityType entityType,
        string key, int sortOrder, JsonElement item)
    {
        if (string.IsNullOrEmpty(WixKey.Id(key)))
            return new List<MigrationStaging>();

        return new List<MigrationStaging> { NewRow(context, entityType, key, null, sortOrder, item.GetRawText()) };
    }

    /// <summary>
    /// Runs the paged extract loop: throttled request checks, staging inserts, cursor and counter
    /// persistence, resume from the stored cursor and adaptive page-size reduction on server errors.
    /// </summary>
    /// <param name="maxPageSize">Page size requested from the endpoint; halved on server errors.</param>
    /// <param name="readPages">Wraps the paged reader (including any fallback chain) for an initial cursor.</param>
    /// <param name="flatten">Builds the staging rows (root + nested children) for one response item.</param>
    /// <param name="preparePage">Optional bulk preparation over the raw page items.</param>
    /// <param name="cursorPrefix">
    /// Prefix segment preceding the raw cursor in <see cref="MigrationStep.ExtractCursor"/> (multiple calls
    /// per step). A resume only continues when the stored value carries this prefix; a mismatch restarts
    /// the current call from its first page.
    /// </param>
    protected async Task<int> ExtractPagedAsync(MigrationContext context, string name, int maxPageSize,
        Func<string, int, IAsyncEnumerable<WixPage>> readPages,
        Func<JsonElement, int, IList<MigrationStaging>> flatten,
        Func<IList<JsonElement>, Task<IList<JsonElement>>> preparePage = null,
        string cursorPrefix = null)
    {
        var step = context.Step;
        var roots = step.Extracted;

        var pageSizeKey = $"WixMigration.PageSize.{step.StepType}.{name}";

        var pageSize = context.Bag.TryGetValue(pageSizeKey, out var cached) && cached is int reducedPageSize
            ? reducedPageSize
            : Math.Max(1, maxPageSize);

        while (true)
        {
            try
            {
                // Resume from the stored cursor only when it belongs to this call (prefix match); otherwise
                // start from the first page.
                var pageCursor = step.ExtractCursor;
                if (!string.IsNullOrEmpty(cursorPrefix))
                {
                    pageCursor = pageCursor?.StartsWith(cursorPrefix, StringComparison.Ordinal) == true
                                 && pageCursor.Length > cursorPrefix.Length
                        ? pageCursor[cursorPrefix.Length..]
                        : null;
                }

                // A resumed extract may re-read rows that were already staged.
                var verifyFirstPage = !string.IsNullOrEmpty(pageCursor) || roots > 0;

                await foreach (var page in readPages(pageCursor, pageSize)
                                   .WithCancellation(context.CancellationToken))
                {
                    var items = page.Items;
                    if (preparePage != null)
                        items = await preparePage(items);

                    var rows = new List<MigrationStaging>();
                    for (var index = 0; index < items.Count; index++)
                        rows.AddRange(flatten(items[index], roots + index) ?? new List<MigrationStaging>());

                    if (verifyFirstPage)
                    {
                        verifyFirstPage = false;

                        // Rows previously staged under this page's root keys are removed before the page is
                        // staged again, so a resume does not duplicate them.
                        var pageRoots = rows
                            .Where(row => string.IsNullOrEmpty(row.ParentKey))
                            .Select(row => row.SourceKey)
                            .ToList();

                        // The purge spans the step types carried by the rows plus the current step type.
                        var purgeStepTypes = rows.Select(row => row.StepType)
                            .Append(step.StepType).Distinct().ToArray();
                        var purged = await _services.StagingService.DeleteByKeysAsync(context.Run.Id, purgeStepTypes, pageRoots);
                        if (purged > 0)
                            await LogAsync(context, MigrationLogLevel.Info,
                                $"Reset {purged} previously staged row(s) — the re-extract returned the baseline pages.");
                    }

                    await _services.StagingService.InsertBatchAsync(rows);

                    roots += items.Count;
                    step.Extracted = roots;
                    step.ExtractCursor = (cursorPrefix ?? string.Empty) + page.Cursor;

                    step.Message = page.Total.HasValue
                        ? $"{roots} of {page.Total} extracted"
                        : $"{roots} extracted";

                    await SaveStepAsync(context);
                    await CheckRequestsAsync(context);
                }

                return roots;
            }
            catch (WixApiException exception) when (exception.IsServerError && pageSize > WixMigrationDefaults.MinPageSize)
            {
                // A maximal page is the most likely cause of a gateway error: retry the same cursor smaller.
                pageSize = Math.Max(WixMigrationDefaults.MinPageSize, pageSize / 2);
                context.Bag[pageSizeKey] = pageSize;

                await LogAsync(context, MigrationLogLevel.Warning,
                    $"{exception.Message} Retrying with page size {pageSize}.", exception.Response?.FormatDetails());
            }
        }
    }

    protected Task<int> ExtractPagedAsync(MigrationContext context, WixEndpoint endpoint, JsonObject body,
        Func<JsonElement, int, IList<MigrationStaging>> flatten,
        Func<IList<JsonElement>, Task<IList<JsonElement>>> preparePage = null,
        string cursorPrefix = null, IList<KeyValuePair<string, string>> query = null)
        => ExtractPagedAsync(context, endpoint.Name,
            endpoint.MaxLimit > 0 ? endpoint.MaxLimit : WixMigrationDefaults.MaxPageSize,
            (cursor, pageSize) => _services.PagedReader.ReadPagesAsync(context.Settings, endpoint, body, query,
                cursor, pageSize, context.CancellationToken),
            flatten, preparePage, cursorPrefix);

    /// <summary>Lazily builds the run's catalog context, routing its warnings to the step log.</summary>
    protected WixCatalogContext GetCatalogContext(MigrationContext context)
    {
        if (!context.Bag.TryGetValue(typeof(WixCatalogContext).FullName, out var existing) ||
            existing is not WixCatalogContext catalogContext)
        {
            catalogContext = new WixCatalogContext
            {
                Settings = context.Settings,
                Site = context.Site,
                WarnAsync = message => WarnAsync(context, message)
            };
            context.Bag[typeof(WixCatalogContext).FullName] = catalogContext;
        }

        return catalogContext;
    }

    /// <summary>The context's probed catalog; skips the step when no variant is installed at all.</summary>
    protected static IWixCatalogSource RequireCatalog(MigrationContext context)
        => context.CatalogSource ?? throw new MigrationStepSkippedException(
            context.CatalogVersion == WixCatalogVersion.NotInstalled
                ? "No Wix product catalog app is installed on this Wix site."
                : "The Wix product catalog could not be probed and no fallback source is available.");

    /// <summary>Records that a parent's nested child collection exceeded the read cap; items are flagged, never duplicated.</summary>
    protected static JsonElement MarkChildrenError(JsonElement item, string child)
    {
        if (JsonNode.Parse(item.GetRawText()) is not JsonObject obj)
            return item;

        obj[ChildrenErrorKey] = child;
        return JsonSerializer.SerializeToElement(obj, obj.GetType());
    }

    /// <summary>
    /// Drains the pending root rows of the given types in batches, applying <paramref name="loadOne"/> to
    /// each and persisting statuses and counters.
    /// </summary>
    /// <param name="prepareBatch">Optional batch-level preparation, run before the per-row loop.</param>
    protected async Task LoadRootsAsync(MigrationContext context, WixEntityType[] rootTypes, int batchSize,
        Func<IList<MigrationStaging>, Task> prepareBatch,
        Func<MigrationStaging, JsonElement, Task<LoadResult>> loadOne,
        MigrationStepType? sourceStep = null)
    {
        var step = context.Step;
        if (step.Status != MigrationStepStatus.Loading)
        {
            step.Status = MigrationStepStatus.Loading;
            step.Message = null;
            await SaveStepAsync(context);
        }

        while (true)
        {
            await CheckRequestsAsync(context, force: true);

            var batch = await _services.StagingService.GetPendingBatchAsync(
                context.Run.Id, sourceStep ?? step.StepType, rootTypes, step.LastStagingId, batchSize);

            if (!batch.Any())
                break;

            if (prepareBatch != null)
                await prepareBatch(batch);

            var processed = new List<MigrationStaging>();
            try
            {
                foreach (var row in batch)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var item = WixJson.Parse(row.Json);
                        var result = await loadOne(row, item);

                        row.NopEntityId = result.NopEntityId;
                        row.Error = result.Message;
                        (row.Status, step.Succeeded, step.Updated, step.Skipped) = result.Outcome switch
                        {
                            LoadOutcome.Inserted => (StagingStatus.Loaded, step.Succeeded + 1, step.Updated, step.Skipped),
                            LoadOutcome.Updated => (StagingStatus.Loaded, step.Succeeded, step.Updated + 1, step.Skipped),
                            _ => (StagingStatus.Skipped, step.Succeeded, step.Updated, step.Skipped + 1)
                        };
                    }
                    catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (MigrationStepSkippedException)
                    {
                        // Step-level verdict raised deep inside the load loop.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        row.Status = StagingStatus.Failed;
                        row.Error = exception.Message;
                        step.Failed++;

                        await LogAsync(context, MigrationLogLevel.Error,
                            $"{row.EntityType} {row.SourceKey}: {exception.Message}",
                            $"{exception}{Environment.NewLine}{Environment.NewLine}{WixRestClient.Truncate(row.Json, 20000)}",
                            row.EntityType, row.SourceKey);
                    }

                    step.Processed++;
                    step.LastStagingId = row.Id;
                    processed.Add(row);

                    await HeartbeatIfDueAsync(context);
                }
            }
            finally
            {
                await _services.StagingService.UpdateAsync(processed);
                await SaveStepAsync(context);
            }

            CheckErrorThreshold(context);
        }
    }

    #endregion

    #region Map-based get-or-create

    /// <summary>
    /// Whether an existing mapped entity should be updated, given the re-import settings and the
    /// change detection sample (content hash plus source modified date).
    /// </summary>
    protected static bool ShouldUpdate(MigrationContext context, MigrationMap map, DateTime? updatedAtUtc, string contentHash)
    {
        if (map == null)
            return true;

        // Map rows without a content hash always update.
        if (string.IsNullOrEmpty(map.ContentHash))
            return true;

        if (!context.Settings.OverwriteExisting)
            return false;

        return !context.Settings.UpdateOnlyChanged ||
               string.IsNullOrEmpty(contentHash) ||
               !string.Equals(map.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase) ||
               (updatedAtUtc.HasValue && (!map.SourceModifiedUtc.HasValue || updatedAtUtc.Value > map.SourceModifiedUtc.Value));
    }

    /// <summary>Maps the entity to the target store unless it is already accessible there.</summary>
    protected async Task SaveStoreMappingAsync<TEntity>(MigrationContext context, TEntity entity)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (!context.Settings.LimitToTargetStore || !entity.LimitedToStores)
            return;

        var accessible = await _services.StoreMappingService.GetStoresIdsWithAccessAsync(entity);
        if (!accessible.Contains(context.StoreId))
            await _services.StoreMappingService.InsertStoreMappingAsync(entity, context.StoreId);
    }

    /// <summary>
    /// Returns the customer with the email; when that account is deleted, prefers another account
    /// with the same email.
    /// </summary>
    protected async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var customer = await _services.CustomerService.GetCustomerByEmailAsync(email);
        if (customer is not { Deleted: true })
            return customer;

        var deleted = await _services.CustomerService.GetAllCustomersAsync(email: email, pageSize: 20);
        return deleted.FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase))
               ?? customer;
    }

    protected async Task<Customer> GetMappedCustomerAsync(MigrationContext context, string key)
    {
        if (string.IsNullOrEmpty(WixKey.Id(key)))
            return null;

        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var customer = map == null || map.NopEntityId == 0
            ? null
            : await _services.CustomerService.GetCustomerByIdAsync(map.NopEntityId);

        return customer is { Deleted: false } ? customer : null;
    }

    /// <summary>
    /// Resolves a customer to attach orders / bookings / form submissions to.
    /// Priority: (1) a non-deleted customer reachable through the member/contact email map, (2) a
    /// non-deleted customer already mapped under the guest key, (3) an existing registered customer
    /// with the email, (4) a newly inserted guest customer. The result is mapped under the guest key.
    /// </summary>
    protected async Task<Customer> GetOrCreateGuestByEmailAsync(MigrationContext context, string email,
        string name, string firstName, string lastName, string phone, DateTime? createdOnUtc,
        string adminComment, string placeholderKey = null)
    {
        email = email?.Trim().ToLowerInvariant();
        var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);

        // 1. A member or contact already migrated owns this email.
        if (hasEmail)
        {
            foreach (var anchorType in new[] { WixEntityType.Member, WixEntityType.Contact })
            {
                var anchor = await _services.MapService.GetBySlugAsync(context.StoreId, anchorType, email);
                var anchored = anchor == null || anchor.NopEntityId == 0
                    ? null
                    : await _services.CustomerService.GetCustomerByIdAsync(anchor.NopEntityId);

                if (anchored is { Deleted: false })
                    return anchored;
            }
        }
        else if (!string.IsNullOrEmpty(placeholderKey))
        {
            // No real email: a deterministic placeholder keeps the customer unique and re-import friendly.
            email = $"guest.{placeholderKey}@{WixMigrationDefaults.PlaceholderEmailDomain}";
        }
        else
        {
            email = null;
        }

        var key = hasEmail || email != null
            ? WixKey.ForGuest(email)
            : WixKey.For(WixEntityType.Guest, "name-" + WixKey.HashId(name ?? string.Empty)[..32]);

        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var customer = map == null ? null : await _services.CustomerService.GetCustomerByIdAsync(map.NopEntityId);

        if (customer is { Deleted: false })
            return customer;

        var createdByPlugin = true;

        customer = hasEmail
            ? await GetCustomerByEmailAsync(email)
            : null;

        // Only a non-deleted, registered account with this email is adopted.
        var adopt = customer is { Deleted: false } && await _services.CustomerService.IsRegisteredAsync(customer);
        if (adopt)
        {
            createdByPlugin = false;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
                (firstName, lastName) = NameHelper.Split(name);

            customer = await _services.CustomerService.InsertGuestCustomerAsync();
            customer.Email = string.IsNullOrEmpty(email)
                ? null
                : CommonHelper.EnsureMaximumLength(email, 1000);
            customer.FirstName = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(firstName), 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(lastName), 1000);
            customer.Phone = CommonHelper.EnsureMaximumLength(phone, 1000);
            customer.RegisteredInStoreId = context.StoreId;
            customer.CreatedOnUtc = createdOnUtc ?? DateTime.UtcNow;
            customer.LastActivityDateUtc = customer.CreatedOnUtc;
            customer.AdminComment = hasEmail ? $"{adminComment} Email: {email}" : adminComment;

            await _services.CustomerService.UpdateCustomerAsync(customer);
        }

        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Guest, key,
            NopEntityNames.Customer, customer.Id, context.Run.Id, createdByPlugin: createdByPlugin,
            slug: hasEmail ? email : null);

        return customer;
    }

    #endregion

    #region Content, pictures and currency

    /// <summary>Converts a Wix Ricos document to HTML and records the conversion notes once per run.</summary>
    protected async Task<string> ConvertRicosAsync(MigrationContext context, JsonElement? document)
    {
        if (document is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) })
            return string.Empty;

        var ricosOptions = new RicosOptions
        {
            SanitizeHtml = context.Settings.SanitizeHtml,
            HostedVideosAsLinks = context.Settings.ImportHostedVideosAsLinks
        };

        // An optional per-run lookup (product id -> URL) lets the converter resolve product references.
        if (context.Bag.TryGetValue(RicosLinkKeys.ProductUrlLookupKey, out var lookup) &&
            lookup is IDictionary<string, string> productUrls)
        {
            ricosOptions.ProductUrl = id => !string.IsNullOrEmpty(id) && productUrls.TryGetValue(id, out var url)
                ? url
                : null;
        }

        var result = _services.RicosConverter.Convert(document.Value, ricosOptions);

        foreach (var (feature, note) in result.Notes)
            await InfoOnceAsync(context, $"zendatra_ricos_{feature}", note);

        foreach (var type in result.UnknownTypes)
            await InfoOnceAsync(context, $"zendatra_ricos_unknown_{type}",
                $"Ricos node type '{type}' has no HTML converter and was imported as plain text.");

        return result.Html;
    }

    /// <summary>Sanitizes and processes HTML through the content image pipeline.</summary>
    protected async Task<string> CleanHtmlAsync(MigrationContext context, string html, string name)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        html = HtmlHelper.Sanitize(html, context.Settings.SanitizeHtml);
        html = await _services.ContentImageService.ProcessAsync(context, html, name);

        return html.Trim();
    }

    /// <summary>
    /// Converts a source URL into a local URL path with a leading slash. Site URLs are matched against
    /// the configured site and its known URLs; the host, scheme and site path prefix are removed.
    /// Returns null for URLs of unrelated hosts.
    /// </summary>
    protected static string GetSourcePath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            var path = MigrationRedirectService.NormalizePath(url);
            return path == "/" ? null : path;
        }

        // Site URLs on the same host, longest path prefix first.
        var siteUris = new[] { context.Site?.SiteUrl, MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl) }
            .Concat(context.Site?.Urls ?? new List<string>())
            .Where(site => !string.IsNullOrEmpty(site))
            .Select(site => Uri.TryCreate(site, UriKind.Absolute, out var siteUri) ? siteUri : null)
            .Where(siteUri => siteUri != null && string.Equals(StripHostPrefix(siteUri.Host), StripHostPrefix(uri.Host), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(siteUri => siteUri.AbsolutePath.Length)
            .ToList();

        if (!siteUris.Any())
            return null;

        var absolutePath = uri.AbsolutePath;
        var prefix = siteUris
            .Select(site => site.AbsolutePath.TrimEnd('/'))
            .FirstOrDefault(candidate => candidate.Length > 0 && absolutePath.StartsWith(candidate + "/", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(prefix))
            absolutePath = absolutePath[prefix.Length..];

        absolutePath = MigrationRedirectService.NormalizePath(absolutePath);
        return absolutePath == "/" ? null : absolutePath;
    }

    /// <summary>Removes a leading "www." from a host name.</summary>
    internal static string StripHostPrefix(string host)
    {
        if (!host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            return host;

        return host[4..];
    }

    /// <summary>Resolves a currency by ISO code with per-run caching.</summary>
    protected async Task<Currency> GetCurrencyAsync(MigrationContext context, string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return null;

        var code = currencyCode.Trim().ToUpperInvariant();

        if (context.SiteCurrency != null && string.Equals(context.SiteCurrency.CurrencyCode, code, StringComparison.OrdinalIgnoreCase))
            return context.SiteCurrency;

        if (context.PrimaryCurrency != null && string.Equals(context.PrimaryCurrency.CurrencyCode, code, StringComparison.OrdinalIgnoreCase))
            return context.PrimaryCurrency;

        var key = "zendatra_currency_" + code;
        if (context.Bag.TryGetValue(key, out var cached))
            return cached as Currency;

        var currency = await _services.CurrencyService.GetCurrencyByCodeAsync(code);
        context.Bag[key] = currency;

        return currency;
    }

    /// <summary>
    /// Converts an amount into the nopCommerce primary currency. Without a currency code the amount is
    /// taken to be in the Wix store (site) currency. Amounts in an unknown currency, or already in the
    /// primary one, are only rounded.
    /// </summary>
    protected async Task<decimal> ToPrimaryAsync(MigrationContext context, decimal amount, string currencyCode = null)
    {
        var currency = string.IsNullOrEmpty(currencyCode)
            ? context.SiteCurrency
            : await GetCurrencyAsync(context, currencyCode);

        if (currency == null || context.PrimaryCurrency == null ||
            currency.Id == context.PrimaryCurrency.Id || amount == decimal.Zero)
            return MoneyHelper.Round(amount);

        // The conversion rate is cached per currency for the run.
        var rate = await context.GetOrAddAsync($"zendatra_currency_rate_{currency.Id}",
            async () => await _services.CurrencyService.ConvertToPrimaryStoreCurrencyAsync(1, currency));

        return MoneyHelper.Round(amount * rate);
    }

    /// <summary>
    /// Whether an amount given in an unmapped (unknown) currency must abort the step under UnknownCurrencyMode
    /// FailStep. Amounts without a currency code, or tagged with the primary currency code, are never blocked.
    /// </summary>
    protected static bool IsCurrencyBlocked(MigrationContext context, Currency currency, string currencyCode)
        => currency == null && context.Settings.UnknownCurrencyMode == UnknownCurrencyMode.FailStep &&
           !string.IsNullOrEmpty(currencyCode) &&
           !string.Equals(currencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>Downloads many distinct source URLs concurrently, honoring size and parallelism limits.</summary>
    protected async Task<IDictionary<string, (byte[] bytes, string mimeType, string error)>> DownloadImagesAsync(
        MigrationContext context, IEnumerable<string> urls)
    {
        var settings = context.Settings;
        var maxBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0;
        using var gate = new SemaphoreSlim(Math.Clamp(settings.ImageDownloadParallelism, 1, 16));

        var downloads = urls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct()
            .Select(async url =>
            {
                await gate.WaitAsync(context.CancellationToken);

                try
                {
                    var download = await _services.FileDownloader.DownloadAsync(url, maxBytes, context.CancellationToken);
                    return (url, download);
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToList();

        return (await Task.WhenAll(downloads)).ToDictionary(item => item.url, item => RejectSvgWhenNotAllowed(item.download));
    }

    /// <summary>True for a declared SVG mime type.</summary>
    protected static bool IsSvg(string mimeType)
        => string.Equals(mimeType, MimeTypes.ImageSvg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Treats an SVG like any other failed download when the store does not allow SVG uploads
    /// (MediaSettings.AllowSvgUploads), so no picture is created for it.
    /// </summary>
    protected (byte[] bytes, string mimeType, string error) RejectSvgWhenNotAllowed((byte[] bytes, string mimeType, string error) download)
    {
        if (download.bytes == null || !IsSvg(download.mimeType) || _services.MediaSettings.AllowSvgUploads)
            return download;

        return (null, null, WixMediaMessages.SvgRejectedMessage);
    }

    /// <summary>Inserts a picture; binary validation is skipped for SVG images.</summary>
    protected async Task<Picture> InsertPictureAsync(byte[] bytes, string mimeType, string name, string alt)
    {
        var seName = await _services.PictureService.GetPictureSeNameAsync(
            CommonHelper.EnsureMaximumLength(name ?? "image", 100));

        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        return await _services.PictureService.InsertPictureAsync(bytes, mimeType, seName, alt, alt,
            isNew: true, validateBinary: !IsSvg(mimeType));
    }

    /// <summary>Updates a picture's binary and metadata; binary validation is skipped for SVG images.</summary>
    protected async Task<Picture> UpdatePictureAsync(Picture picture, byte[] bytes, string mimeType, string name, string alt)
    {
        var seName = await _services.PictureService.GetPictureSeNameAsync(
            CommonHelper.EnsureMaximumLength(name ?? "image", 100));

        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        return await _services.PictureService.UpdatePictureAsync(picture.Id, bytes, mimeType, seName, alt, alt,
            isNew: true, validateBinary: !IsSvg(mimeType));
    }

    /// <summary>
    /// Downloads a source image once (mapped under a file key) and returns its picture id; 0 for a blank
    /// URL or a failed download.
    /// </summary>
    protected async Task<int> GetOrCreatePictureAsync(MigrationContext context, string url, string name, string alt)
    {
        url = WixMedia.OriginalUrl(url);
        if (string.IsNullOrWhiteSpace(url) || !context.Settings.DownloadImages)
            return 0;

        var key = WixKey.ForImage(url);
        var map = await _services.MapService.GetAsync(context.StoreId, key);

        if (map != null && await _services.PictureService.GetPictureByIdAsync(map.NopEntityId) != null)
            return map.NopEntityId;

        var download = (await DownloadImagesAsync(context, new[] { url }))[url];
        if (download.bytes == null)
        {
            await WarnAsync(context, $"Image '{url}' could not be downloaded: {download.error}");
            return 0;
        }

        var picture = await InsertPictureAsync(download.bytes, download.mimeType, name, alt);

        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductMedia, key, NopEntityNames.Picture,
            picture.Id, context.Run.Id, createdByPlugin: true,
            extraJson: JsonSerializer.Serialize(new Dictionary<string, string> { ["sourceUrl"] = url }));

        return picture.Id;
    }

    #endregion
}

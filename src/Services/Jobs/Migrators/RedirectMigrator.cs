using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports the Wix site's SEO redirect rules as nopCommerce <see cref="MigrationRedirect"/> rows
/// (optional — only when <see cref="WixMigrationSettings.ImportWixRedirects"/> is on). Wix
/// redirects are already keyed by their old path, so they import directly: normalise the old
/// path, resolve the destination path, upsert. Requires the redirect list and the SEO
/// prerequisite. The remaining redirectable entities (blog posts, categories, tags, site pages
/// and, when enabled, catalog categories and products) contribute paths via
/// <see cref="PostLoadAsync"/>.
/// </summary>
public class RedirectMigrator(
    MigrationServices services,
    MigrationRedirectService redirectService) : EntityMigratorBase(services)
{
    protected readonly MigrationRedirectService _redirectService = redirectService;

    /// <summary>
    /// The site-relative path of a (possibly absolute) Wix URL: an absolute URL is converted
    /// through <c>GetSourcePath</c>, keeping the query string; bare relative values get a leading
    /// slash. Absolute URLs that don't map to a site path are returned verbatim.
    /// </summary>
    protected static string ToSitePath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith('/')) return url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "/" + url.Trim();
        var path = GetSourcePath(context, url);

        return path == null ? url : path + uri.Query;
    }

    #region Load helpers

    /// <summary>
    /// One Wix redirect → one <see cref="MigrationRedirect"/> row keyed by its old path.
    /// </summary>
    protected async Task<LoadResult> LoadRedirectAsync(
        MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var rawOldPath = WixJson.Str(json, "fromUrl") ?? WixJson.Str(json, "old") ?? WixJson.Str(json, "sourceUrl");
        var newPath = ToSitePath(context, WixJson.Str(json, "toUrl") ?? WixJson.Str(json, "new") ?? WixJson.Str(json, "targetUrl"));
        if (string.IsNullOrWhiteSpace(rawOldPath) || string.IsNullOrWhiteSpace(newPath))
            return LoadResult.Skipped("Redirect without an old or new path");

        // The old path is site-relative: an absolute URL is converted through GetSourcePath, a
        // value that is not an absolute URL gets a leading slash, and an absolute URL that does
        // not map to a site path is dropped.
        string oldPath;
        if (!rawOldPath.StartsWith('/'))
            oldPath = GetSourcePath(context, rawOldPath) ?? (Uri.TryCreate(rawOldPath, UriKind.Absolute, out _) ? null : "/" + rawOldPath);
        else
            oldPath = rawOldPath;
        if (string.IsNullOrEmpty(oldPath))
            return LoadResult.Skipped($"Redirect source path '{rawOldPath}' could not be resolved to a site path");

        // A rule for a non-primary language lives under that language's portal prefix.
        var language = WixJson.Str(json, "language");
        var primaryLanguage = context.Site?.Languages?.FirstOrDefault(item => item.IsPrimary)?.Code;
        if (!string.IsNullOrEmpty(language) && !string.Equals(language, primaryLanguage, StringComparison.OrdinalIgnoreCase)
            && !oldPath.StartsWith($"/{language}/", StringComparison.OrdinalIgnoreCase))
            oldPath = $"/{language.ToLowerInvariant()}" + oldPath;

        if (_redirectService.IsNopRoute(MigrationRedirectService.ComparablePath(oldPath)))
        {
            await LogAsync(context, MigrationLogLevel.Info,
                $"Redirect source '{oldPath}' is a live nopCommerce route — Wix redirects are disregarded, migrated routes have canonical URLs",
                null, WixEntityType.WixRedirect, row.SourceKey);
            return LoadResult.Skipped("Redirect source is a live nopCommerce route");
        }

        // A site-relative target is resolved to the migrated entity it reaches — by its exact
        // path first, then by a redirect pattern.
        var targetEntityName = null as string;
        var targetEntityId = 0;
        if (newPath.StartsWith('/'))
        {
            var normalizedTarget = MigrationRedirectService.NormalizePath(newPath);
            var resolved = await _redirectService.FindByPathAsync(context.StoreId, normalizedTarget)
                ?? await _redirectService.ResolvePatternAsync(context.StoreId, normalizedTarget, null);
            if (resolved.HasValue)
            {
                targetEntityName = resolved.Value.entityName;
                targetEntityId = resolved.Value.entityId;
                newPath = resolved.Value.path;
            }
        }

        if (MigrationRedirectService.NormalizePath(oldPath) == MigrationRedirectService.NormalizePath(newPath))
            return LoadResult.Skipped("Redirect source and target normalise to the same path");

        // A prefix rule whose target lies under its own source would redirect in a loop, so it is
        // imported as an exact redirect.
        var isPrefix = WixJson.Bool(json, "hasParameterUrlPrefix", false) || WixJson.Bool(json, "isWildcard", false);
        if (isPrefix && newPath.StartsWith('/')
            && MigrationRedirectService.NormalizePath(newPath).StartsWith(MigrationRedirectService.NormalizePath(oldPath).TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
        {
            await WarnAsync(context,
                $"Wix prefix redirect '{oldPath}' → '{newPath}' targets a path under its own source; imported as an exact redirect",
                WixEntityType.WixRedirect, row.SourceKey);
            isPrefix = false;
        }

        var (redirect, isNew) = await _redirectService.UpsertAsync(
            context.StoreId, oldPath, newPath, RedirectKind.WixRedirect,
            targetEntityName, targetEntityId, 0, context.Run.Id,
            context.Settings.OverwriteExisting, isPrefix);

        await _services.MapService.SaveAsync(
            context.StoreId, WixEntityType.WixRedirect, row.SourceKey, "MigrationRedirect", redirect.Id,
            context.Run.Id, isNew, MigrationRedirectService.NormalizePath(oldPath), 0,
            WixJson.Date(json, "_updated") ?? WixJson.Date(json, "_createdDate"),
            MigrationMapService.GetContentHash(row.Json));

        return isNew ? LoadResult.Inserted(redirect.Id) : LoadResult.Updated(redirect.Id);
    }

    #endregion

    #region Step overrides

    public override MigrationStepType StepType => MigrationStepType.Redirects;

    public override IReadOnlyList<StepRequirement> Requirements => [];

    /// <summary>Extracts the Wix redirect list; entity redirects are derived in PostLoad.</summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        if (!context.Settings.ImportWixRedirects)
        {
            await EndExtractAsync(context, 0);
            return;
        }
        if (context.Site != null && !context.Site.Satisfies(StepRequirement.Seo))
        {
            await WarnAsync(context, "Wix redirect import " + context.Site.GetMissingReason([StepRequirement.Seo]) + " — step skipped");
            await EndExtractAsync(context, 0);
            return;
        }

        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);
        try
        {
            var redirects = await _services.PagedReader.ReadAllAsync(
                context.Settings, WixEndpoints.Redirects, null, null, context.CancellationToken);
            var rows = redirects.Select((redirect, index) => NewRow(context, WixEntityType.WixRedirect,
                    WixKey.For("redirect", WixJson.Str(redirect, "id") ?? WixKey.HashId(WixJson.Str(redirect, "sourceUrl") ?? index.ToString())), null, index, redirect.GetRawText()))
                .ToList();
            await _services.StagingService.InsertBatchAsync(rows);

            await EndExtractAsync(context, rows.Count);
        }
        catch (WixApiException exception) when (!exception.IsAuthenticationError && !exception.IsThrottled && !exception.IsServerError)
        {
            await WarnAsync(context, "Wix redirect import unavailable, step skipped: " + exception.Message);
            await EndExtractAsync(context, 0);
        }
    }

    /// <summary>Loads Wix redirect rules into <see cref="MigrationRedirect"/> rows.</summary>
    public override Task LoadAsync(MigrationContext context) => LoadRootsAsync(context,
        [WixEntityType.WixRedirect], WixMigrationDefaults.LoadBatchDefault, null,
        (row, json) => LoadRedirectAsync(context, row, json));

    /// <summary>
    /// Adds the redirects whose paths come from platform knowledge rather than Wix objects: the
    /// fixed routes, plus entity paths derived from the step maps — blog posts, blog categories,
    /// tags and site pages, and, when product redirects are materialised, catalog categories and
    /// products. Sources that are live nopCommerce routes are never claimed.
    /// </summary>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        var created = 0;

        if (context.Settings.ImportRedirects)
        {
            foreach (var (source, target, prefix) in WixMigrationDefaults.FixedPaths)
            {
                if (_redirectService.IsNopRoute(source)) continue;
                if ((await _redirectService.UpsertAsync(context.StoreId, source, target,
                        RedirectKind.Manual, null, 0, 0, context.Run.Id, false, prefix)).inserted) created++;
            }

            created += await AddEntityRowsAsync(context, WixEntityType.BlogPost, RedirectKind.Post, "BlogPost");
            created += await AddEntityRowsAsync(context, WixEntityType.BlogCategory, RedirectKind.BlogCategory);
            created += await AddEntityRowsAsync(context, WixEntityType.BlogTag, RedirectKind.BlogTag);
            created += await AddEntityRowsAsync(context, WixEntityType.SitePage, RedirectKind.Page);

            if (context.Settings.MaterializeProductRedirects)
            {
                created += await AddEntityRowsAsync(context, WixEntityType.Category, RedirectKind.Category, "Category");
                created += await AddEntityRowsAsync(context, WixEntityType.Product, RedirectKind.Product, "Product");
            }
        }

        await _redirectService.ClearCacheAsync();

        context.Step.Message = $"{created:N0} redirects imported (Wix SEO redirects, fixed paths and migrated entity paths)"; await SaveStepAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
    }

    #endregion

    /// <summary>
    /// Inserts one redirect per mapped entity that has a source path: when entity names are
    /// given, the target is the live path of a mapped entity of those names; otherwise the target
    /// is the target path stored with the map, replaced by the mapped entity's live path when there is
    /// one. Sources that already equal the target or are live nopCommerce routes are skipped.
    /// </summary>
    protected async Task<int> AddEntityRowsAsync(MigrationContext context,
        WixEntityType entityType, RedirectKind kind, params string[] entityNames)
    {
        var created = 0;
        var afterId = 0;

        while (true)
        {
            await CheckRequestsAsync(context);
            var maps = await _services.MapService.GetForUndoAsync(0, context.StoreId,
                [entityType], afterId, WixMigrationDefaults.LoadBatchDefault);
            if (!maps.Any()) break;

            foreach (var map in maps)
            {
                if (string.IsNullOrEmpty(map.SourcePath)) continue;

                var target = null as string;
                var entityName = null as string;
                var entityId = 0;

                if (entityNames.Length != 0 && map.NopEntityId > 0 && entityNames.Contains(map.NopEntityName))
                {
                    target = await _redirectService.GetEntityPathAsync(map.NopEntityName, map.NopEntityId);
                    entityName = map.NopEntityName;
                    entityId = map.NopEntityId;
                }
                else if (entityNames.Length == 0)
                {
                    try { target = string.IsNullOrEmpty(map.ExtraJson) ? null : WixJson.Str(WixJson.Parse(map.ExtraJson), WixMigrationDefaults.ExtraJsonKeys.TargetUrl); } catch (JsonException) { target = null; }
                    if (map.NopEntityId > 0 && !string.IsNullOrEmpty(map.NopEntityName) && map.NopEntityName != "PEOPLE")
                    {
                        entityName = map.NopEntityName;
                        entityId = map.NopEntityId;
                        target = await _redirectService.GetEntityPathAsync(entityName, entityId) ?? target;
                    }
                }
                if (string.IsNullOrEmpty(target)) continue;
                if (MigrationRedirectService.NormalizePath(target) == map.SourcePath || _redirectService.IsNopRoute(map.SourcePath)) continue;

                if ((await _redirectService.UpsertAsync(context.StoreId, map.SourcePath, target, kind,
                        entityName, entityId, 0, context.Run.Id, false, false)).inserted)
                    created++;
            }

            afterId = maps[maps.Count - 1].Id;
            await HeartbeatIfDueAsync(context);
        }

        return created;
    }
}

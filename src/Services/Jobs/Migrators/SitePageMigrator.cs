/*
 * Turns the published pages of a Wix site into permanent redirects in the Nop store. ExtractAsync
 * downloads the site's sitemap.xml and follows its child maps if it is an index, or falls back to
 * two standard Wix maps. It then stages one row per distinct page path. LoadAsync hands each
 * staged row to LoadPageAsync, which drops excluded paths, picks a target (a policy page, a
 * migrated product or category with the same slug, or a default), upserts the redirect and records
 * a map entry. PostLoadAsync reads those map entries back and logs the pages still marked as
 * waiting for a target entity.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Infrastructure;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Миграция страниц сайта Wix в постоянные редиректы Nop.
/// </summary>
/// <remarks>
/// Список страниц берётся из sitemap сайта. Страницы {siteUrl}/{slug} становятся
/// постоянными редиректами на Nop-объект с тем же слагом.
/// </remarks>
public class SitePageMigrator : EntityMigratorBase
{
    /// <summary>
    /// Used for route and skip checks, policy-page and entity-path lookups, and the redirect upsert
    /// itself.
    /// </summary>
    protected readonly MigrationRedirectService _redirectService;

    public SitePageMigrator(MigrationServices services, MigrationRedirectService redirectService)
        : base(services)
    {
        _redirectService = redirectService;
    }

    protected static string GetSiteUrl(MigrationContext context)
    {
        var site = context.Site?.SiteUrl
            ?? MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl);

        return string.IsNullOrWhiteSpace(site) ? null : site.TrimEnd('/');
    }

    /// <summary>Читает sitemap с XML-валидацией. Возвращает (индекс ли это карт, записи <loc>, причина ошибки).</summary>
    protected async Task<(bool isIndex, IList<(string Location, string LastMod)> entries, string reason)> ReadSitemapAsync(
        MigrationContext context, string url)
    {
        // An empty or whitespace body counts as a failure, reported with the downloader's error
        // or, if there is none, its status code.
        var download = await _services.FileDownloader.GetTextAsync(url, context.CancellationToken);

        if (string.IsNullOrWhiteSpace(download.text))
        {
            return (false, new List<(string, string)>(),
                download.error ?? $"статус {download.status}");
        }

        try
        {
            // Malformed text makes Parse throw XmlException, which is caught below and returned as
            // a reason rather than thrown.
            var document = XDocument.Parse(download.text);
            var root = document.Root;

            if (root == null)
                return (false, new List<(string, string)>(), "пустой документ");

            // Only local names are compared, so the sitemap namespace does not matter; any root
            // other than sitemapindex is read as a page list.
            var isIndex = string.Equals(root.Name.LocalName, "sitemapindex",
                StringComparison.OrdinalIgnoreCase);

            // Both url and sitemap children are accepted, so one query serves either kind of map.
            // Entries without a loc are dropped, while a missing lastmod stays null.
            var entries = root.Elements()
                .Where(element => element.Name.LocalName is "url" or "sitemap")
                .Select(element => (
                    Location: element.Elements().FirstOrDefault(child => child.Name.LocalName == "loc")?.Value?.Trim(),
                    LastMod: element.Elements().FirstOrDefault(child => child.Name.LocalName == "lastmod")?.Value?.Trim()))
                .Where(entry => !string.IsNullOrEmpty(entry.Location))
                .ToList();

            return (isIndex, entries, null);
        }
        catch (XmlException exception)
        {
            return (false, new List<(string, string)>(), "не XML: " + exception.Message);
        }
    }

    /// <summary>Причина пропуска страницы по замыслу миграции или null, если страницу грузим.</summary>
    protected string GetSkipReason(MigrationContext context, string path)
    {
        // Системные routes самого Nop — запись не нужна.
        if (_redirectService.IsNopRoute(path))
            return "системный route Nop";

        // Служебные/маркетинговые страницы Wix (фиксированный список).
        if (WixMigrationDefaults.FixedPaths.Any(item =>
            string.Equals(path, item.Path, StringComparison.OrdinalIgnoreCase)
            || (item.Prefix && path.StartsWith(item.Path + "/", StringComparison.OrdinalIgnoreCase))))
        {
            // The fixed list matches the exact path, and prefix items also match any path below
            // them.
            return "служебная страница Wix";
        }

        // Страницы товаров, категорий и постов блога Wix переносятся своими шагами миграции.
        var firstSegment = path.Trim('/').Split('/')[0];

        // Only the first path segment is compared. For example, "/shop/mug" yields "shop" and is
        // skipped if "shop" equals the normalized product, category or blog-post prefix, since
        // those pages belong to other steps.
        foreach (var (settingValue, siteDefault) in new[]
        {
            (context.Settings.ProductUrlPrefix, WixMigrationSettings.DefaultProductUrlPrefix),
            (context.Settings.CategoryUrlPrefix, WixMigrationSettings.DefaultCategoryUrlPrefix),
            (context.Settings.BlogPostUrlPrefix, WixMigrationSettings.DefaultBlogPostUrlPrefix)
        })
        {
            var prefix = MigrationSettingsService.NormalizePrefix(settingValue, siteDefault);

            if (string.Equals(firstSegment, prefix, StringComparison.OrdinalIgnoreCase))
                return "страница товара/категории/блога Wix";
        }

        // Knowledge-base pages are skipped as well; null means the page is loaded.
        if (!string.Equals(firstSegment, WixMigrationDefaults.KnowledgePageUrlPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        return "страница базы знаний Wix";
    }

    /// <summary>Загружает одну страницу как постоянный редирект.</summary>
    protected async Task<LoadResult> LoadPageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // The path comes from the extra JSON staged by ExtractAsync; the home page never gets a
        // redirect.
        var path = WixJson.Str(json, "path");

        if (string.IsNullOrEmpty(path) || path == "/")
            return LoadResult.Skipped("главная страница — без редиректа", 0);

        var skipReason = GetSkipReason(context, path);

        if (skipReason != null)
            return LoadResult.Skipped($"{path}: {skipReason}", 0);

        // The slug is the last segment, so "/about/team" gives "team".
        var segments = path.Trim('/').Split('/');
        var slug = segments[^1];

        string target = null;
        string entityName = null;
        var entityId = 0;

        // Страница политики магазина ведёт на соответствующую страницу Nop.
        if (context.Settings.MapPolicyPagesToNopTopics
            && await _redirectService.GetPolicyTargetAsync(context.StoreId, slug) is { } policy)
        {
            (target, entityName, entityId) = policy;
        }

        // When policy mapping is off or finds nothing, only an active URL record of a product or
        // category is accepted, and only if it resolves to a non-empty entity path.
        if (target == null)
        {
            // Целевой Nop-объект страницы — мигрированный ресурс с тем же слагом.
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(slug);

            if (urlRecord != null && urlRecord.IsActive
                && urlRecord.EntityName is WixMigrationDefaults.EntityProduct or WixMigrationDefaults.EntityCategory)
            {
                var entityPath = await _redirectService.GetEntityPathAsync(
                    urlRecord.EntityName, urlRecord.EntityId, 0);

                if (!string.IsNullOrEmpty(entityPath))
                {
                    (target, entityName, entityId) = (entityPath, urlRecord.EntityName, urlRecord.EntityId);
                }
            }
        }

        // Without a match the default target is used and entityId stays 0. That later sets status
        // to waiting_entity.
        target ??= WixMigrationDefaults.DefaultAssetTarget;

        // Страница, совпадающая со своим целевым объектом, — петля.
        if (MigrationRedirectService.NormalizePath(target) == path)
            return LoadResult.Skipped($"{path} совпадает с целевым объектом", 0);

        // The upsert reports whether a redirect was created; an existing one is counted as skipped
        // but still returns its id.
        var (redirect, created) = await _redirectService.UpsertAsync(
            context.StoreId, path, target, RedirectKind.Page,
            entityName, entityId, 0, context.Run.Id, false, false);

        // status is null once an entity is known; PostLoadAsync looks for the waiting_entity
        // value.
        var extraJson = new JsonObject
        {
            ["status"] = entityId > 0 ? null : "waiting_entity",
            [WixMigrationDefaults.ExtraJsonKeys.TargetUrl] = target,
            ["loc"] = WixJson.Str(json, "loc"),
            ["redirectId"] = redirect.Id
        };

        // The page path is saved as the source path, which PostLoadAsync requires before it
        // inspects an entry. Without an entity the name falls back to "MigrationRedirect".
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.SitePage, row.SourceKey,
            entityName ?? "MigrationRedirect", entityId, context.Run.Id, false, slug, 0, null,
            MigrationMapService.GetContentHash(row.Json), extraJson.ToJsonString(), path);

        return created
            ? LoadResult.Inserted(redirect.Id)
            : LoadResult.Skipped($"{path} уже имеет актуальный редирект", redirect.Id);
    }

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.SitePages;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var siteUrl = GetSiteUrl(context);

        if (siteUrl == null)
        {
            // Сайт не задан: страницы не извлекаются, staging не трогаем.
            await WarnAsync(context, "SitePage: сайт не найден по URL, страницы не мигрируются.");
            await EndExtractAsync(context, 0);
            return;
        }

        // Earlier staged rows of this step for the run are removed first, so re-extraction does
        // not duplicate them.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        // Sitemap сайта как источник полного списка опубликованных страниц.
        var sitemaps = new List<string>();

        var sitemap = await ReadSitemapAsync(context, siteUrl + "/sitemap.xml");

        if (sitemap.isIndex)
        {
            // From an index, only locations whose part before any query string ends in ".xml" are
            // kept; for example, ".../pages-sitemap.xml?page=2" qualifies.
            sitemaps.AddRange(sitemap.entries
                .Select(entry => entry.Location)
                .Where(location => location.Split('?')[0].EndsWith(".xml",
                    StringComparison.OrdinalIgnoreCase)));
        }
        else if (sitemap.reason == null)
        {
            // Sitemap сайта — сам список страниц, а не индекс карт.
            sitemaps.Add(siteUrl + "/sitemap.xml");
        }
        else
        {
            await LogAsync(context, MigrationLogLevel.Warning,
                $"Sitemap сайта не прочитан ({siteUrl}/sitemap.xml): {sitemap.reason ?? "неизвестная ошибка"}");
        }

        // Стандартные карты Wix, если sitemap сайта не дал подсказок.
        if (!sitemaps.Any())
            sitemaps.AddRange(new[] { siteUrl + "/site-pages-sitemap.xml", siteUrl + "/blog-pages-sitemap.xml" });

        var rows = new List<MigrationStaging>();
        // Paths are unique without regard to case across all maps, so the first map that lists a
        // page wins.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A map listed twice in different case is read only once.
        foreach (var url in sitemaps.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Called before every sitemap download in the loop.
            await CheckRequestsAsync(context, force: false);

            var result = await ReadSitemapAsync(context, url);

            // A map that cannot be read is logged at Info level and the remaining maps are still
            // processed.
            if (result.reason != null)
            {
                await LogAsync(context, MigrationLogLevel.Info, $"Карта {url}: {result.reason}");
                continue;
            }

            foreach (var entry in result.entries)
            {
                // Locations that give no source path are ignored.
                var path = GetSourcePath(context, entry.Location);

                if (string.IsNullOrEmpty(path) || !paths.Add(path))
                    continue;

                var extra = new JsonObject
                {
                    ["loc"] = entry.Location,
                    ["path"] = path,
                    ["lastMod"] = entry.LastMod,
                    ["sitemap"] = url
                };

                // The key is derived from the path, and rows.Count passes the number of rows
                // staged so far.
                rows.Add(NewRow(context, WixEntityType.SitePage, WixKey.ForPage(path), null, rows.Count, extra.ToJsonString()));
            }
        }

        // All rows are inserted in one batch after every map has been read.
        await _services.StagingService.InsertBatchAsync(rows);

        await EndExtractAsync(context, rows.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Staged SitePage rows are processed in batches of the default size, each through
        // LoadPageAsync.
        await LoadRootsAsync(context, new[] { WixEntityType.SitePage }, WixMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadPageAsync(context, row, json));
    }

    /// <inheritdoc />
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Страницы, ожидающие целевой Nop-объект, перечисляются в журнале.
        await _redirectService.ClearCacheAsync();

        var unresolved = new List<string>();

        foreach (var item in await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.SitePage))
        {
            // Entries that already have a Nop entity, or that have no source path, cannot be
            // waiting and are skipped.
            if (item.NopEntityId > 0 || string.IsNullOrEmpty(item.SourcePath))
                continue;

            try
            {
                var extra = WixJson.Parse(item.ExtraJson ?? "{}");

                if (WixJson.Str(extra, "status") == "waiting_entity")
                    unresolved.Add(item.SourcePath);
            }
            catch (JsonException)
            {
                // Некорректный extra_json пропускается.
            }
        }

        // Nothing is logged when every page has a target.
        if (!unresolved.Any())
            return;

        // The list is sorted for a stable message, and the message names at most 30 paths. The
        // full list goes as the second argument.
        unresolved.Sort(StringComparer.OrdinalIgnoreCase);

        await LogAsync(context, MigrationLogLevel.Warning,
            $"Страниц без целевого Nop-объекта: {unresolved.Count}. Перезапустите миграцию страниц" +
            $" после миграции ресурсов (слаги страниц Wix сверяются со слагами Nop): " +
            string.Join(", ", unresolved.Take(30)) + (unresolved.Count > 30 ? ", …" : string.Empty),
            string.Join(Environment.NewLine, unresolved));
    }
}

/*
 * Decides where an incoming request path should be redirected after a site migration, and
 * maintains the stored redirect rows. FindAsync normalizes the path and skips anything nopCommerce
 * serves itself. It then tries, in turn, stored rows by hashed path, prefix rows, migration-map
 * paths, Wix URL patterns, fixed paths, policy pages, and finally the path with a leading locale
 * segment removed. Stored rows are loaded per store into a cached dictionary keyed by a SHA-256
 * path hash, and slug, path and settings lookups are cached as well; InsertAsync, UpdateAsync, the
 * delete methods and RefreshTargetsAsync clear the plugin's cache prefix. BuildTargetUrl then adds
 * the language prefix and merges the request query, and IncrementHitAsync batches hit counts in a
 * static dictionary.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Seo;
using Nop.Services.Topics;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// Redirect resolution, CRUD and cache invalidation. Resolution order:
/// exact normalized path row -> prefix-matched rows -> migration map path -> Wix URL patterns
/// driven by the plugin's URL prefix settings -> fixed paths -> policy pages -> locale-prefixed paths.
/// Unresolved paths are left to ASP.NET so nopCommerce returns a real 404.
/// </summary>
public class MigrationRedirectService
{
    #region Fields

    protected readonly CatalogSettings _catalogSettings;
    protected readonly SeoSettings _seoSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ILanguageService _languageService;
    /// <summary>
    /// Rows read by GetStoreRedirectsAsync and changed by the CRUD methods. Each row's
    /// SourcePathHash is GetPathHash of its store and its normalized SourcePath.
    /// </summary>
    protected readonly IRepository<MigrationRedirect> _redirectRepository;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ISettingService _settingService;
    protected readonly ITopicService _topicService;
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly LocalizationSettings _localizationSettings;
    /// <summary>
    /// Source of migration map rows, looked up by slug, by path and by id during resolution.
    /// </summary>
    protected readonly MigrationMapService _mapService;
    protected readonly SlugHelper _slugHelper;

    #endregion

    #region Ctor

    public MigrationRedirectService(CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ILanguageService languageService,
        IRepository<MigrationRedirect> redirectRepository,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ITopicService topicService,
        IUrlRecordService urlRecordService,
        LocalizationSettings localizationSettings,
        MigrationMapService mapService,
        SeoSettings seoSettings,
        SlugHelper slugHelper)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _languageService = languageService;
        _redirectRepository = redirectRepository;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _topicService = topicService;
        _urlRecordService = urlRecordService;
        _localizationSettings = localizationSettings;
        _mapService = mapService;
        _seoSettings = seoSettings;
        _slugHelper = slugHelper;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns the nopCommerce entity that a migration map row links to for a Wix slug of the given
    /// type, or null. The slug is lowercased in the cache key, so slugs that differ only in case
    /// share one cached result.
    /// </summary>
    protected async Task<RedirectEntity> GetEntityBySlugAsync(int storeId, WixEntityType entityType, string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            WixMigrationDefaults.RedirectSlugCacheKey, storeId, (int)entityType, slug.ToLowerInvariant());

        // A miss is cached as an empty RedirectEntity rather than null, so repeated lookups of an
        // unknown slug also come from cache. Maps with NopEntityId 0 count as misses.
        var target = await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var map = await _mapService.GetBySlugAsync(storeId, entityType, slug);
            return map is not null && map.NopEntityId != 0
                ? new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.NopEntityId }
                : new RedirectEntity();
        });

        // Turns the cached empty entity back into null for callers.
        return target?.EntityId > 0 ? target : null;
    }

    /// <summary>
    /// Builds the storefront path of an entity from its active slug for language 0, or returns null
    /// when it has no slug. For a product, categoryId picks the category whose slug prefixes the
    /// path; 0 means the product's category mapping with the lowest DisplayOrder.
    /// </summary>
    public virtual async Task<string> GetEntityPathAsync(string entityName, int entityId, int categoryId = 0)
    {
        var slug = await _urlRecordService.GetActiveSlugAsync(entityId, entityName, 0);
        if (string.IsNullOrEmpty(slug))
            return null;

        //with the {category}/{product} URL structure the product path is prefixed
        //with the slug of the product's first category
        if (entityName == nameof(Product) && _catalogSettings.ProductUrlStructureTypeId == 10)
        {
            // Example: a product with slug honey-tea whose first category has slug teas gives
            // /teas/honey-tea. If that category has no active slug, the branch falls through to
            // /honey-tea.
            if (categoryId == 0)
            {
                var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(entityId);
                categoryId = productCategories.OrderBy(item => item.DisplayOrder).FirstOrDefault()?.CategoryId ?? 0;
            }

            var categoryPath = categoryId > 0 ? await _urlRecordService.GetActiveSlugAsync(categoryId, nameof(Category), 0) : null;
            if (!string.IsNullOrEmpty(categoryPath))
                return $"/{categoryPath}/{slug}";
        }

        return $"/{slug}";
    }

    /// <summary>
    /// Loads every active row of the store into a dictionary keyed by SourcePathHash, cached per
    /// store. FindAsync and FindRowAsync only read from this dictionary, so a row change shows up
    /// there once the cache entry is removed or expires.
    /// </summary>
    protected async Task<Dictionary<string, RedirectEntry>> GetStoreRedirectsAsync(int storeId)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(WixMigrationDefaults.RedirectCacheKey, storeId);
        // Overrides the default cache time for this key with 60, which bounds how long a loaded
        // dictionary is reused.
        cacheKey.CacheTime = 60;

        return await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            // Only the columns the resolver needs are selected into the cached entries.
            var rows = await (from redirect in _redirectRepository.Table
                              where redirect.StoreId == storeId && redirect.IsActive
                              select new
                              {
                                  redirect.Id,
                                  redirect.SourcePathHash,
                                  redirect.TargetUrl,
                                  redirect.StatusCode,
                                  redirect.NopEntityName,
                                  redirect.NopEntityId,
                                  redirect.KindId,
                                  redirect.MatchPrefix
                              })
                .ToListAsync();

            // Hex hashes are compared case-insensitively. If two active rows share a hash, the one
            // enumerated last replaces the earlier one.
            var lookup = new Dictionary<string, RedirectEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
                lookup[row.SourcePathHash] = new RedirectEntry
                {
                    Id = row.Id,
                    TargetUrl = row.TargetUrl,
                    StatusCode = row.StatusCode,
                    NopEntityName = row.NopEntityName,
                    NopEntityId = row.NopEntityId,
                    KindId = row.KindId,
                    MatchPrefix = row.MatchPrefix
                };

            return lookup;
        });
    }

    #endregion

    #region Utilities

    //well-known nopCommerce route prefixes that are never redirected
    public static ISet<string> NopRoutePrefixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "blog", "boards", "bestsellers", "cart", "category", "checkout", "cookiepreferences",
        "compareproducts", "config", "contactus", "contactvendor", "countryusergdpr", "customer",
        "deletepersonaldatarequest", "errors", "featuredproducts", "gfx", "inspect", "install", "log",
        "manufacturer", "news", "newsletter", "newproducts", "onlineusers", "personaldatarequests",
        "popularproductsearchterms", "poll", "product", "productsearchsuggestions",
        "productsubscriptions", "productreviews", "product-tabs", "p", "products", "providers",
        "sizechartvendor", "shipmentestimator", "search", "topic", "template", "vendors",
        "vendorrequests", "viewfile", "vote", "wishlist", "wishlistemail", "wdx"
    };

    //two-segment nopCommerce paths that are never redirected
    public static ISet<string> NopRoutePaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "content/defaultcover", "content/defaultcoverjpg", "content/favicon", "content/files",
        "content/files2", "content/icons", "content/images", "content/info", "content/locales",
        "content/js", "content/privacysettings", "content/pwalogo512", "content/termsenusa"
    };

    /// <summary>
    /// Produces the canonical form that is stored as SourcePath and hashed for lookup. The scheme
    /// and host of http(s) URLs are dropped, the query and fragment are cut, and the path is
    /// URL-decoded, lowercased, given one leading slash, stripped of trailing slashes and capped at
    /// PathMaxLength. Empty input becomes /.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var normalized = path.Trim();
        // Only absolute http or https URLs are reduced to their path; any other string is treated
        // as a path as it stands.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            normalized = uri.AbsolutePath;
        }

        var queryIndex = normalized.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            normalized = normalized[..queryIndex];

        // Decoding happens after the query cut, so an encoded ? or # inside the path stays part of
        // the path.
        normalized = WebUtility.UrlDecode(normalized).ToLowerInvariant();
        if (!normalized.StartsWith('/'))
            normalized = "/" + normalized;

        // Example: /Shop/Tea/// becomes /shop/tea, while / on its own stays /.
        while (normalized.Length > 1 && normalized.EndsWith('/'))
            normalized = normalized[..^1];

        //an embedded marker that does not start the path is dropped together with everything after it
        var productIdMarker = Regex.Match(normalized, @"/products/\d+(?=/)");
        // Example: /shop/products/123/foo matches /products/123 at index 5 and becomes /shop. A
        // path that starts with /products/123/ is kept whole, because the match index is 0. The
        // lookahead needs a slash after the digits, so /shop/products/123 is unchanged.
        if (productIdMarker.Success && productIdMarker.Index > 0)
            normalized = normalized[..productIdMarker.Index];

        return string.IsNullOrEmpty(normalized) ? "/" : CommonHelper.EnsureMaximumLength(normalized, WixMigrationDefaults.PathMaxLength);
    }

    //normalize like NormalizePath, but without the marker cut and the length limit
    public static string ComparablePath(string path)
    {
        // FindAsync and FindRowAsync compare this result with NormalizePath. When the two differ,
        // the marker cut or the length cap changed the path, and the url-record check is skipped.
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var normalized = path.Trim();
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            normalized = uri.AbsolutePath;
        }

        var queryIndex = normalized.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            normalized = normalized[..queryIndex];

        normalized = WebUtility.UrlDecode(normalized).ToLowerInvariant();
        if (!normalized.StartsWith('/'))
            normalized = "/" + normalized;

        while (normalized.Length > 1 && normalized.EndsWith('/'))
            normalized = normalized[..^1];

        return normalized;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of storeId|path, 64 characters long, so rows of different stores with
    /// the same path get different hashes.
    /// </summary>
    public static string GetPathHash(int storeId, string normalizedPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{storeId}|{normalizedPath}")));

    /// <summary>
    /// Splits a leading locale segment, e.g. /de/alles-handgemacht (when SEO-friendly language URLs are on).
    /// Returns (string.Empty, path) when the path has no known locale prefix.
    /// </summary>
    public virtual async Task<(string languagePrefix, string path)> SplitLanguagePrefixAsync(string path, int storeId)
    {
        // A path shorter than three characters cannot hold a slash plus a two-letter code.
        if (!_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled || string.IsNullOrEmpty(path) || path.Length < 3)
            return (string.Empty, path);

        // Example: /de/alles-handgemacht gives the segment de. If a language of the store has
        // UniqueSeoCode de, the result is (/de, /alles-handgemacht); /de on its own gives (/de,
        // /).
        var segment = path.TrimStart('/').Split('/')[0];
        if (segment.Length < 2)
            return (string.Empty, path);

        // Passing false leaves hidden languages out, so only languages shown in the store can act
        // as a prefix.
        var languages = await _languageService.GetAllLanguagesAsync(false, storeId);
        var language = languages.FirstOrDefault(item => string.Equals(item.UniqueSeoCode, segment, StringComparison.OrdinalIgnoreCase));
        if (language is null)
            return (string.Empty, path);

        // Slicing the trimmed path just after the code keeps the remainder's leading slash.
        var remainder = path.TrimStart('/')[segment.Length..];
        return ($"/{segment}", string.IsNullOrEmpty(remainder) ? "/" : remainder);
    }

    /// <summary>
    /// The product, category and blog post URL prefixes and the policy page switch
    /// from the plugin settings, cached per store.
    /// </summary>
    protected async Task<RedirectBases> GetBasesAsync(int storeId)
    {
        const int noEntityType = 0;
        // The settings are loaded once per store and reused until this cache entry expires or is
        // removed.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(WixMigrationDefaults.RedirectSlugCacheKey, storeId, noEntityType, WixMigrationDefaults.RedirectBasesKey);

        return await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            // Each prefix is normalized with its own default passed as the fallback;
            // ResolvePatternAsync compares the results case-insensitively.
            var settings = await _settingService.LoadSettingAsync<WixMigrationSettings>(storeId);

            return new RedirectBases
            {
                ProductPrefix = MigrationSettingsService.NormalizePrefix(settings.ProductUrlPrefix, WixMigrationSettings.DefaultProductUrlPrefix),
                CategoryPrefix = MigrationSettingsService.NormalizePrefix(settings.CategoryUrlPrefix, WixMigrationSettings.DefaultCategoryUrlPrefix),
                PostPrefix = MigrationSettingsService.NormalizePrefix(settings.BlogPostUrlPrefix, WixMigrationSettings.DefaultBlogPostUrlPrefix),
                MapPolicyPages = settings.MapPolicyPagesToNopTopics
            };
        });
    }

    /// <summary>
    /// Turns a migration map row into a target: first the live path of its linked nopCommerce
    /// entity, then a TargetUrl stored in ExtraJson, otherwise null. Tuples built from ExtraJson
    /// carry no entity name and an id of 0.
    /// </summary>
    protected async Task<(string path, string entityName, int entityId)?> GetMapTargetAsync(MigrationMap map)
    {
        if (map is null)
            return null;

        if (map.NopEntityId > 0)
        {
            var entityName = map.NopEntityName;
            var entityId = map.NopEntityId;

            //such an entity resolves to the path of its parent entity
            if (entityName == nameof(NewsComment) && map.ParentNopEntityId > 0)
            {
                // Example: a map for a comment with ParentNopEntityId 7 resolves to the path of
                // news item 7.
                entityId = map.ParentNopEntityId;
                entityName = nameof(NewsItem);
            }

            // If the entity has no active slug, resolution falls through to ExtraJson instead of
            // failing.
            var resolvedPath = await GetEntityPathAsync(entityName, entityId);

            if (!string.IsNullOrEmpty(resolvedPath))
                return (resolvedPath, entityName, entityId);
        }

        if (!string.IsNullOrEmpty(map.ExtraJson))
        {
            // Malformed ExtraJson is swallowed, so one bad map row yields no match instead of an
            // exception during request handling.
            try
            {
                var path = WixJson.Str(WixJson.Parse(map.ExtraJson), WixMigrationDefaults.ExtraJsonKeys.TargetUrl);
                if (!string.IsNullOrEmpty(path))
                    return (path, null, 0);
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true for paths that nopCommerce serves itself, which FindAsync and FindRowAsync
    /// never redirect. Example: /admin and /cart/x match by their first segment, and
    /// /content/images/a.png by its first two segments. A single segment also matches when it is
    /// listed in SeoSettings.ReservedUrlRecordSlugs.
    /// </summary>
    public virtual bool IsNopRoute(string path)
    {
        // ComparablePath is used so that the marker cut in NormalizePath cannot hide a nopCommerce
        // route. The root path yields no parts and returns false.
        var parts = ComparablePath(path).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;

        if (parts.Length == 1)
            return NopRoutePrefixes.Contains(parts[0]) ||
                (_seoSettings.ReservedUrlRecordSlugs ?? new List<string>()).Contains(parts[0], StringComparer.OrdinalIgnoreCase);

        return NopRoutePrefixes.Contains(parts[0]) || NopRoutePaths.Contains($"{parts[0]}/{parts[1]}");
    }

    /// <summary>
    /// A genuine nopCommerce SEO URL (its own url_record) must never be redirected by this plugin,
    /// even when it also happens to match a migration pattern, e.g. the storefront page /herbal-teas/honeysuckle-tea.
    /// One or two segments only -- anything deeper is unambiguously not a nopCommerce product/category/manufacturer/vendor page.
    /// </summary>
    protected virtual async Task<bool> IsNopUrlAsync(string[] segments)
    {
        // A single segment counts as nopCommerce's own when any url record has that slug, whatever
        // entity the record belongs to.
        if (segments.Length == 1)
            return await _urlRecordService.GetBySlugAsync(segments[0]) is not null;

        // Two-segment product URLs exist only when ProductUrlStructureTypeId is not 0; otherwise
        // no two-segment path is treated as nopCommerce's own.
        if (segments.Length != 2 || _catalogSettings.ProductUrlStructureTypeId == 0)
            return false;

        var parent = await _urlRecordService.GetBySlugAsync(segments[0]);
        var child = await _urlRecordService.GetBySlugAsync(segments[1]);

        // Example: /herbal-teas/honeysuckle-tea is skipped only when herbal-teas is a category or
        // manufacturer slug and honeysuckle-tea is a product slug.
        return parent?.EntityName is nameof(Category) or nameof(Manufacturer) && child?.EntityName == nameof(Product);
    }

    /// <summary>
    /// Looks up a migration map row by its normalized Wix path. The cache stores the map row's own
    /// Id in EntityId, with an empty entity on a miss. The row is reloaded by that id on every
    /// call, so GetMapTargetAsync builds the target from current slugs.
    /// </summary>
    public virtual async Task<(string path, string entityName, int entityId)?> FindByPathAsync(int storeId, string normalizedPath)
    {
        if (string.IsNullOrEmpty(normalizedPath) || normalizedPath == "/")
            return null;

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(WixMigrationDefaults.RedirectPathCacheKey, storeId, GetPathHash(storeId, normalizedPath));

        var target = await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var map = await _mapService.GetByPathAsync(storeId, normalizedPath);
            return map is null ? new RedirectEntity() : new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.Id };
        });

        if (target is null || target.EntityId == 0)
            return null;

        var resolved = await _mapService.GetByIdAsync(target.EntityId);
        return await GetMapTargetAsync(resolved);
    }

    /// <summary>
    /// Policy slugs come from PolicyPageTopics, and an entry with a fixed path wins. Otherwise the
    /// topic with the entry's system name in that store is looked up; a missing topic, or one
    /// without an active slug, yields null.
    /// </summary>
    public virtual async Task<(string path, string entityName, int entityId)?> GetPolicyTargetAsync(int storeId, string slug)
    {
        if (string.IsNullOrEmpty(slug) || !WixMigrationDefaults.PolicyPageTopics.TryGetValue(slug, out var topicInfo))
            return null;

        if (!string.IsNullOrEmpty(topicInfo.fixedPath))
            return (topicInfo.fixedPath, null, 0);

        var topic = await _topicService.GetTopicBySystemNameAsync(topicInfo.systemName, storeId);
        var path = topic is null ? null : await GetEntityPathAsync(nameof(Topic), topic.Id);

        return path is null ? null : (path, nameof(Topic), topic.Id);
    }

    /// <summary>
    /// Maps Wix URL shapes (product, category, blog, event and page paths) to nopCommerce targets.
    /// </summary>
    public virtual async Task<(string path, string entityName, int entityId)?> ResolvePatternAsync(int storeId, string path, IQueryCollection query = null)
    {
        // FindAsync passes the normalized path here, so segments are already lowercase and free of
        // empty parts.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return null;

        var bases = await GetBasesAsync(storeId);

        // resolveAsync needs a map row linked to an entity and goes through the slug cache.
        // resolveMapAsync reads the map row directly, so it also accepts an ExtraJson TargetUrl.
        async Task<(string path, string entityName, int entityId)?> resolveAsync(WixEntityType entityType, string slug)
        {
            var entity = await GetEntityBySlugAsync(storeId, entityType, slug);
            if (entity is null)
                return null;

            var resolved = await GetEntityPathAsync(entity.EntityName, entity.EntityId);
            return resolved is null ? null : (resolved, entity.EntityName, entity.EntityId);
        }

        async Task<(string path, string entityName, int entityId)?> resolveMapAsync(WixEntityType entityType, string slug)
        {
            var map = await _mapService.GetBySlugAsync(storeId, entityType, slug);
            return await GetMapTargetAsync(map);
        }

        var first = segments[0];
        var last = segments[^1];

        //product pages: /{product-prefix}/{product-slug}
        if (segments.Length >= 2 && string.Equals(first, bases.ProductPrefix, StringComparison.OrdinalIgnoreCase))
            return await resolveAsync(WixEntityType.Product, segments[1]);

        //category pages: the trailing segment is tried first, then the first segment after the prefix
        if (segments.Length >= 2 && string.Equals(first, bases.CategoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Example: /{category-prefix}/teas/green tries green first, then teas. With only two
            // segments, both tries use the same slug.
            var category = await resolveAsync(WixEntityType.Category, last);
            return category ?? await resolveAsync(WixEntityType.Category, segments[1]);
        }

        // A blog post URL whose slug is unknown still lands on the blog list rather than a 404.
        if (segments.Length >= 2 && string.Equals(first, bases.PostPrefix, StringComparison.OrdinalIgnoreCase))
            return await resolveAsync(WixEntityType.BlogPost, segments[1]) ?? ("/blog", null, 0);

        if (first == "blog")
        {
            // Without a mapped blog category, the visitor is sent to the blog list.
            if (segments.Length >= 3 && segments[1] is "category" or "categories")
                return await resolveMapAsync(WixEntityType.BlogCategory, segments[2]) ?? ("/blog", null, 0);

            // An unmapped tag goes to the tag path with the Wix tag slug escaped; for example,
            // /blog/tags/green tea becomes /blog/tag/green%20tea.
            if (segments.Length >= 3 && segments[1] is "tag" or "tags" or "topic")
                return await resolveMapAsync(WixEntityType.BlogTag, segments[2]) ?? ("/blog/tag/" + Uri.EscapeDataString(segments[2]), null, 0);

            // Any other /blog path with at least two segments goes to /blog. /blog on its own
            // falls through to the single-segment site page lookup.
            if (segments.Length >= 2)
                return ("/blog", null, 0);
        }

        // Every event path with at least two segments is sent to /boards.
        if (first == "event" && segments.Length >= 2)
            return ("/boards", null, 0);

        // A single segment is tried as a Wix site page slug, through the map row so an ExtraJson
        // target also counts.
        if (segments.Length == 1)
            return await resolveMapAsync(WixEntityType.SitePage, last);

        return null;
    }

    /// <summary>
    /// Resolves a path against registered rows, including rows registered for a path prefix.
    /// </summary>
    public virtual async Task<RedirectMatch> FindAsync(int storeId, string path, IQueryCollection query = null)
    {
        // Both forms are needed: the normalized path is the lookup key, and the comparable one
        // shows whether normalization cut or shortened it.
        var normalized = NormalizePath(path);
        var comparable = ComparablePath(path);
        // nopCommerce routes return null before any row dictionary is loaded.
        if (IsNopRoute(comparable))
            return null;

        var segments = normalized.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The url-record check runs only when normalization changed nothing and the path has one
        // or two segments.
        if ((comparable == normalized && segments.Length is 1 or 2) && await IsNopUrlAsync(segments))
            return null;

        // The root is never redirected; both the route check and this check return null for it.
        if (normalized == "/")
            return null;

        var lookup = await GetStoreRedirectsAsync(storeId);

        // An exact row wins over every other source, including a prefix row for a shorter path.
        if (lookup.TryGetValue(GetPathHash(storeId, normalized), out var row))
            return await ToMatchAsync(row, null);

        // Prefix rows are tried from the longest prefix down, and only rows with MatchPrefix
        // qualify. Example: for /a/b/c, /a/b is tried with rest c, then /a with rest b/c; the
        // whole path was already tried as an exact row.
        for (var depth = segments.Length - 1; depth >= 1; depth--)
        {
            var prefix = "/" + string.Join('/', segments.Take(depth));
            if (!lookup.TryGetValue(GetPathHash(storeId, prefix), out var prefixRow) || !prefixRow.MatchPrefix)
                continue;

            var rest = string.Join('/', segments.Skip(depth));
            return await ToMatchAsync(prefixRow, rest);
        }

        // Map and pattern matches carry no RedirectId, so IncrementHitAsync does not count them.
        var fromMap = await FindByPathAsync(storeId, normalized);
        if (fromMap is not null)
            return new RedirectMatch { TargetUrl = fromMap.Value.path, Kind = RedirectKind.Manual, Source = RedirectSource.Path, EntityName = fromMap.Value.entityName };

        var pattern = await ResolvePatternAsync(storeId, normalized, query);
        if (pattern is not null)
            return new RedirectMatch { TargetUrl = pattern.Value.path, Kind = RedirectKind.Manual, Source = RedirectSource.Pattern };

        //fixed Wix paths that nopCommerce does not own at all (no equivalent route)
        foreach (var (from, to, matchChildren) in WixMigrationDefaults.FixedPaths)
            if (string.Equals(normalized, from, StringComparison.OrdinalIgnoreCase) ||
                (matchChildren && normalized.StartsWith(from + '/', StringComparison.OrdinalIgnoreCase)))
                return new RedirectMatch { TargetUrl = to, Kind = RedirectKind.Manual, Source = RedirectSource.Pattern };

        // Policy pages are mapped only when the store setting enables it and the path has a single
        // segment.
        if ((await GetBasesAsync(storeId)).MapPolicyPages && segments.Length == 1)
        {
            var policy = await GetPolicyTargetAsync(storeId, segments[0]);
            if (policy is not null)
                return new RedirectMatch { TargetUrl = policy.Value.path, Kind = RedirectKind.Page, Source = RedirectSource.Pattern, EntityName = policy.Value.entityName };
        }

        //locale-prefixed paths inherit the handling of the stripped path
        if (segments.Length >= 2 && segments[0].Length is 2 or 5 && segments[0].All(c => char.IsLetter(c) || c == '-'))
        {
            // The recursive call starts over with route checks, rows, map and patterns for the
            // path without its first segment; for example, /en-us/about-us retries /about-us. Each
            // level removes one segment, so the recursion ends.
            var stripped = await FindAsync(storeId, "/" + string.Join('/', segments.Skip(1)), query);
            if (stripped is not null)
                return stripped;
        }

        return null;
    }

    /// <summary>
    /// Looks up an exact row only, without map, pattern or prefix matching. When pathWithoutPrefix
    /// is given, that path must also pass the route and url-record checks, while the row itself is
    /// still looked up by the full path.
    /// </summary>
    public virtual async Task<RedirectMatch> FindRowAsync(int storeId, string path, string pathWithoutPrefix = null)
    {
        var normalized = NormalizePath(path);
        if (normalized == "/" || IsNopRoute(ComparablePath(path)))
            return null;

        if (pathWithoutPrefix is not null)
        {
            var bare = NormalizePath(pathWithoutPrefix);
            var bareComparable = ComparablePath(pathWithoutPrefix);
            if (bare == "/" || IsNopRoute(bareComparable))
                return null;

            var bareSegments = bare.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (bareComparable == bare && bareSegments.Length is 1 or 2 && await IsNopUrlAsync(bareSegments))
                return null;
        }

        var lookup = await GetStoreRedirectsAsync(storeId);
        // Prefix rows are not expanded here; a row matches only its own path.
        if (lookup.TryGetValue(GetPathHash(storeId, normalized), out var row))
            return await ToMatchAsync(row, null);

        return null;
    }

    /// <summary>
    /// Turns a stored row into a match. rest is the part of the path beyond a prefix row and is
    /// appended to the target.
    /// </summary>
    protected async Task<RedirectMatch> ToMatchAsync(RedirectEntry row, string rest)
    {
        //rows whose target came from a nopCommerce entity (products/categories/pages) are resolved
        //live, so a renamed SEO name never silently returns a stale URL
        var target = row.TargetUrl;
        // If the entity has since lost its slug, the stored TargetUrl is used instead.
        if (row.NopEntityId > 0 && !string.IsNullOrEmpty(row.NopEntityName))
            target = await GetEntityPathAsync(row.NopEntityName, row.NopEntityId) ?? row.TargetUrl;

        // A row with neither a resolvable entity nor a stored target produces no match.
        if (string.IsNullOrEmpty(target))
            return null;

        if (!string.IsNullOrEmpty(rest))
        {
            // Each rest segment is escaped separately and inserted before any query on the target.
            // Example: target /tea?x=1 with rest a b/c gives /tea/a%20b/c?x=1.
            var encodedRest = string.Join('/', rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
            var queryIndex = target.IndexOf('?');
            target = (queryIndex >= 0 ? target[..queryIndex] : target).TrimEnd('/') +
                     "/" + encodedRest +
                     (queryIndex >= 0 ? target[queryIndex..] : string.Empty);
        }

        // Only row matches carry a RedirectId, which IncrementHitAsync needs in order to count
        // hits.
        return new RedirectMatch
        {
            RedirectId = row.Id,
            TargetUrl = target,
            StatusCode = row.StatusCode,
            Kind = (RedirectKind)row.KindId,
            Source = RedirectSource.Row
        };
    }

    /// <summary>
    /// Builds the final redirect URL for a match: applies the pinned language prefix (when present
    /// and the target is a relative nopCommerce path) and re-appends the original query string.
    /// </summary>
    public static string BuildTargetUrl(RedirectMatch match, string languagePrefix, QueryString queryString, bool preserveQueryString)
    {
        var target = match.TargetUrl;

        // The language prefix is added unless the target is an absolute URL. A target starting
        // with / is always handled as relative, even if Uri.TryCreate accepts it as absolute.
        // Example: prefix /de and target /tea give /de/tea.
        if (!(Uri.TryCreate(target, UriKind.Absolute, out _) && !target.StartsWith('/')) && !string.IsNullOrEmpty(languagePrefix))
            target = languagePrefix + (target.StartsWith('/') ? target : "/" + target);

        // When preservation is off, or the request had no query, the target keeps only its own
        // query.
        if (!preserveQueryString || !queryString.HasValue)
            return target;

        // Keys listed in DroppedQueryKeys, and any key beginning with msclkid, are removed from
        // the request query before merging.
        var filtered = QueryHelpers.ParseQuery(queryString.Value)
            .Where(parameter => !WixMigrationDefaults.DroppedQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase) &&
                                !parameter.Key.StartsWith("msclkid", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (!filtered.Any())
            return target;

        // Example: target /tea?sort=1 with request query ?sort=2&page=3 gives /tea?sort=1&page=3.
        var queryIndex = target.IndexOf('?');
        var existing = queryIndex >= 0 ? QueryHelpers.ParseQuery(target[queryIndex..]) : new Dictionary<string, StringValues>();
        var baseUrl = queryIndex >= 0 ? target[..queryIndex] : target;

        //a target query parameter takes precedence over the preserved request one when keys collide
        var merged = existing.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in filtered.Where(parameter => !merged.ContainsKey(parameter.Key)))
            merged[parameter.Key] = parameter.Value.ToString();

        // Multi-valued parameters were joined by StringValues.ToString into one comma-separated
        // value, and AddQueryString encodes each key and value.
        return QueryHelpers.AddQueryString(baseUrl, merged);
    }

    /// <summary>
    /// Hit tracking, debounced in memory so hot redirects do not write to the database on
    /// every request. Pending counts are flushed at most once per 10 seconds; the row DTO
    /// from cache is never mutated.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int Pending, DateTime LastFlushUtc)> _hitTracking = new();

    /// <summary>
    /// Counts one hit for a row match and writes the accumulated count at most once every 10
    /// seconds per redirect. Example: the first hit finds LastFlushUtc at DateTime.MinValue and is
    /// written at once. Hits 2 to 5 within the next 10 seconds only raise Pending, and the next hit
    /// after that window brings Pending to 5 and writes it.
    /// </summary>
    public virtual async Task IncrementHitAsync(RedirectMatch match)
    {
        if (match?.RedirectId is not > 0)
            return;

        var redirectId = match.RedirectId;
        var now = DateTime.UtcNow;
        var state = _hitTracking.AddOrUpdate(redirectId,
            _ => (1, DateTime.MinValue),
            (_, current) => (current.Pending + 1, current.LastFlushUtc));

        if (now - state.LastFlushUtc < TimeSpan.FromSeconds(10))
            return;

        // TryUpdate succeeds only if the entry still equals the state just read, so for a given
        // state at most one caller resets the counter and writes that batch of hits.
        if (!_hitTracking.TryUpdate(redirectId, (0, now), state))
            return;

        var redirect = await _redirectRepository.GetByIdAsync(redirectId);
        // If the row has been deleted in the meantime, the pending hits that were already reset
        // are dropped.
        if (redirect is null)
            return;

        redirect.HitCount += state.Pending;
        redirect.LastHitUtc = now;
        await _redirectRepository.UpdateAsync(redirect);
    }

    #endregion

    #region CRUD

    /// <summary>
    /// Inserts or updates the row for a normalized source path, returning the row and whether it
    /// was inserted. An existing row is left untouched when overwrite is false or when its RunId is
    /// 0, and an updated row keeps its original RunId.
    /// </summary>
    public virtual async Task<(MigrationRedirect redirect, bool inserted)> UpsertAsync(int storeId, string sourcePath, string targetUrl, RedirectKind kind, string nopEntityName, int nopEntityId, int statusCode, int runId, bool overwrite = true, bool matchPrefix = false)
    {
        var normalized = NormalizePath(sourcePath);
        var hash = GetPathHash(storeId, normalized);

        var existing = await (from item in _redirectRepository.Table
                              where item.StoreId == storeId && item.SourcePathHash == hash
                              select item).FirstOrDefaultAsync();

        if (existing is not null && !overwrite)
            return (existing, false);

        //a manually created row (no owning run) is never overwritten by a migration run
        if (existing is not null && existing.RunId == 0)
            return (existing, false);

        var inserted = existing is null;
        var redirect = existing ?? new MigrationRedirect { StoreId = storeId, SourcePath = normalized, SourcePathHash = hash, IsActive = true, CreatedOnUtc = DateTime.UtcNow };

        // An empty or blank target is stored as /.
        redirect.TargetUrl = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(targetUrl) ? "/" : targetUrl.Trim(), WixMigrationDefaults.PathMaxLength);
        redirect.Kind = kind;
        // The entity name is kept only with a positive entity id, the same condition ToMatchAsync
        // and RefreshTargetsAsync use before resolving a target live.
        redirect.NopEntityName = nopEntityId > 0 ? nopEntityName : null;
        redirect.NopEntityId = nopEntityId;
        // Status codes other than 301 and 302 are stored as 0.
        redirect.StatusCode = statusCode is 301 or 302 ? statusCode : 0;
        redirect.MatchPrefix = matchPrefix;
        //the pass that produced the row owns it
        if (inserted)
            redirect.RunId = runId;

        if (inserted)
            await _redirectRepository.InsertAsync(redirect);
        else
            await _redirectRepository.UpdateAsync(redirect);

        return (redirect, inserted);
    }

    public virtual async Task<MigrationRedirect> GetByIdAsync(int id)
        => await _redirectRepository.GetByIdAsync(id);

    public virtual async Task InsertAsync(MigrationRedirect redirect)
    {
        // SourcePath and SourcePathHash are recomputed from the given path so the row is found by
        // the hash lookup. The hash depends on StoreId, so the store must already be set.
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);
        await _redirectRepository.InsertAsync(redirect);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAsync(MigrationRedirect redirect)
    {
        // The hash is recomputed on update as well, so changing SourcePath or StoreId moves the
        // row to its new hash.
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);
        await _redirectRepository.UpdateAsync(redirect);
        await ClearCacheAsync();
    }

    /// <summary>
    /// Checks for another row of the store with the same normalized path. Pass the edited row's own
    /// id as exceptId so the row does not find itself.
    /// </summary>
    public virtual async Task<bool> PathExistsAsync(int storeId, string sourcePath, int exceptId)
    {
        var hash = GetPathHash(storeId, NormalizePath(sourcePath));

        return await (from redirect in _redirectRepository.Table
                      where redirect.StoreId == storeId && redirect.SourcePathHash == hash && redirect.Id != exceptId
                      select redirect).AnyAsync();
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Ids are deleted in chunks of SqlInChunk, so each statement's id list stays bounded. An
        // empty array deletes nothing but still clears the cache.
        foreach (var chunk in ids.Chunk(WixMigrationDefaults.SqlInChunk))
            await _redirectRepository.DeleteAsync(redirect => chunk.Contains(redirect.Id));

        await ClearCacheAsync();
    }

    public virtual async Task<int> DeleteByRunAsync(int runId, int storeId)
    {
        // A positive runId deletes that run's rows in every store. Otherwise, all run-owned rows
        // of the store are deleted, and manual rows with RunId 0 stay.
        var count = runId > 0
            ? await _redirectRepository.DeleteAsync(redirect => redirect.RunId == runId)
            : await _redirectRepository.DeleteAsync(redirect => redirect.StoreId == storeId && redirect.RunId > 0);

        await ClearCacheAsync();

        return count;
    }

    public virtual async Task<IPagedList<MigrationRedirect>> SearchAsync(int? storeId = null, int? kindId = null, int? runId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _redirectRepository.Table;

        // Filters combine with AND, and a null filter is not applied.
        if (storeId.HasValue)
            query = query.Where(redirect => redirect.StoreId == storeId.Value);
        
        if (kindId.HasValue)
            query = query.Where(redirect => redirect.KindId == kindId.Value);
        
        if (runId.HasValue)
            query = query.Where(redirect => redirect.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search text is lowercased to match the normalized, lowercase SourcePath values.
            var text = searchText.Trim().ToLowerInvariant();
            query = query.Where(redirect => redirect.SourcePath.Contains(text) || redirect.TargetUrl.Contains(text));
        }

        // Results are sorted by SourcePath; the default page size returns all matches in one page.
        return await query.OrderBy(redirect => redirect.SourcePath).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Re-resolves the TargetUrl of rows whose target came from a nopCommerce entity
    /// (tracked by NopEntityName/NopEntityId), so a product/category SEO name change
    /// does not leave a stale redirect behind. Returns the number of updated rows
    /// (rows whose resolved URL is unchanged are not counted).
    /// </summary>
    public virtual async Task<int> RefreshTargetsAsync(int? storeId)
    {
        // Pages by Id: each batch reads rows with an Id above the last one seen, so updated rows
        // are neither skipped nor read twice.
        var afterId = 0;
        var updated = 0;

        while (true)
        {
            var query = _redirectRepository.Table.Where(redirect => redirect.Id > afterId && redirect.NopEntityId > 0);

            if (storeId.HasValue)
                query = query.Where(redirect => redirect.StoreId == storeId.Value);

            var batch = await query.OrderBy(redirect => redirect.Id).Take(WixMigrationDefaults.SqlInChunk).ToListAsync();

            if (!batch.Any())
                break;

            foreach (var redirect in batch)
            {
                var target = await GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);

                // The ordinal comparison means that a slug change affecting only letter case still
                // updates the row.
                if (string.IsNullOrEmpty(target) || string.Equals(target, redirect.TargetUrl, StringComparison.Ordinal))
                    continue;

                redirect.TargetUrl = CommonHelper.EnsureMaximumLength(target, WixMigrationDefaults.PathMaxLength);
                await _redirectRepository.UpdateAsync(redirect);
                updated++;
            }

            afterId = batch[^1].Id;
        }

        // The cache is cleared once after all batches, even when no row changed.
        await ClearCacheAsync();

        return updated;
    }

    /// <summary>
    /// Removes every cache entry whose key starts with RedirectCachePrefix; the write methods call
    /// it so that later resolution reloads the rows.
    /// </summary>
    public virtual async Task ClearCacheAsync()
        => await _staticCacheManager.RemoveByPrefixAsync(WixMigrationDefaults.RedirectCachePrefix);

    #endregion
}

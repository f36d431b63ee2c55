/*
 * Migrates catalog categories from the Wix source into nopCommerce categories in three phases.
 * Extraction pages the source catalog into staging rows. Loading turns each row into an inserted
 * or updated Category and records it in the migration map. The post-load pass links parents and
 * may publish a categories menu. During loading, each category is placed under a configured root
 * parent, and the source parent id, product ids and run id are kept in the map's extra JSON.
 * SetParentsAsync later reads that JSON to rebuild the tree once every category exists, and
 * CreatesLoopAsync guards both phases against parent cycles.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public class CategoryMigrator : EntityMigratorBase
{
    /// <summary>
    /// Supplies the default page size and page size options for newly created categories.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    /// <summary>
    /// Used only when deciding whether to publish a categories menu after loading.
    /// </summary>
    protected readonly MenuHelper _menuHelper;

    public CategoryMigrator(MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        MenuHelper menuHelper) : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _menuHelper = menuHelper;
    }

    public override MigrationStepType StepType => MigrationStepType.Categories;

    #region Methods

    /// <summary>
    /// Verifies whether making the category a child of the parent would lead to a parent-child category relationship loop
    /// </summary>
    protected async Task<bool> CreatesLoopAsync(int categoryId, int parentId)
    {
        // An id of 0 means the category is not saved yet, so it cannot be anyone's ancestor and no
        // loop is possible.
        if (categoryId == 0)
            return false;

        var seen = new HashSet<int>();
        // Walks up the ancestors starting at the proposed parent. The seen set ends the walk when
        // the stored data already cycles. For example, for category 5 with proposed parent 7,
        // where 7's parent is 5, the second step finds 5 and returns true.
        while (parentId > 0 && seen.Add(parentId))
        {
            if (parentId == categoryId)
                return true;

            var node = await _categoryService.GetCategoryByIdAsync(parentId);
            // A parent that no longer exists ends the walk as if it were a root.
            parentId = node?.ParentCategoryId ?? 0;
        }

        //an existing loop above the category counts as a loop too
        return parentId > 0;
    }

    /// <summary>
    /// Loads one category
    /// </summary>
    protected async Task<LoadResult> LoadCategoryAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var id = WixJson.Str(json, "id");
        var slug = WixJson.Str(json, "slug");
        // The name falls back to the slug, then to the staging source key, and is limited to 400
        // characters.
        var name = HtmlHelper.SingleLine(WixJson.Str(json, "name")) ?? slug ?? row.SourceKey;
        name = CommonHelper.EnsureMaximumLength(name, 400);
        // The all-products collection is recognised either by its JSON flag or by its fixed id.
        if (settings.SkipAllProductsCollection && (WixJson.Bool(json, "allProductsCollection") || string.Equals(id, WixMigrationDefaults.AllProductsCollectionId, StringComparison.OrdinalIgnoreCase)))
            return LoadResult.Skipped("the store's default collection");

        // A category without a visibility flag counts as visible.
        var visible = WixJson.Bool(json, "visibleInStore", true);
        if (!visible && !settings.ImportHiddenCategories)
            return LoadResult.Skipped("not visible");

        var updatedAt = WixJson.Date(json, "lastUpdated");
        // The hash of the raw staging JSON is passed to ShouldUpdate and stored in the map at the
        // end.
        var hash = MigrationMapService.GetContentHash(row.Json);

        //look up the map and the entity
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var category = map != null ? await _categoryService.GetCategoryByIdAsync(map.NopEntityId) : null;
        // A deleted category is treated as absent, so a new one is created and mapped in its
        // place.
        if (category?.Deleted == true)
            category = null;

        if (category != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, category.Id);

        //the entity was created by an earlier run and the run was cancelled before the map saved
        var completing = category != null && string.IsNullOrEmpty(map!.ContentHash);
        if (completing)
            await LogAsync(context, MigrationLogLevel.Info, "Completing a migration interrupted for category '" + name + "'", entityType: WixEntityType.Category, key: row.SourceKey, nopEntityId: category!.Id);

        // Without a map entry, the category is treated as one the plugin creates.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        //look up an existing category with the same slug as the category to migrate
        if (category == null && settings.MatchExistingCategoriesBySlug && !string.IsNullOrWhiteSpace(slug))
        {
            // The slug is trimmed, decoded and lowercased before the lookup. A match is marked as
            // not plugin-created, so its content fields and picture are left alone below.
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(SlugHelper.DecodeSlug(slug.Trim()).ToLowerInvariant());
            if (urlRecord?.EntityName == nameof(Category))
            {
                category = await _categoryService.GetCategoryByIdAsync(urlRecord.EntityId);
                if (category?.Deleted == true)
                    category = null;

                if (category != null)
                    createdByPlugin = false;
            }
        }

        var isNew = category == null;
        var now = DateTime.UtcNow;

        //copy the fields
        if (category == null)
        {
            // New categories take the first template (or 0), a page size of 6 when the setting is
            // not positive, and "3, 6, 9" when no options are configured.
            category = new Category
            {
                CategoryTemplateId = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions) ? "3, 6, 9" : _catalogSettings.DefaultCategoryPageSizeOptions,
                CreatedOnUtc = WixJson.Date(json, "_createdDate") ?? now
            };
        }

        // Placement, order and publishing are set only for new or interrupted categories, unless
        // admin-editable fields may be overwritten.
        if (isNew || completing || settings.OverwriteAdminEditableFields)
        {
            // A negative configured parent is clamped to 0, meaning top level.
            var rootParentId = Math.Max(0, settings.CategoriesParentCategoryId);
            // An existing category is moved to the root parent only when the source gives it no
            // parent. Otherwise SetParentsAsync places it. New categories pass the loop check
            // because their id is 0.
            var move = isNew || completing || string.IsNullOrEmpty(WixJson.Str(json, "parentCategoryId"));
            if (move)
                move = !await CreatesLoopAsync(category.Id, rootParentId);
            if (move)
                category.ParentCategoryId = rootParentId;

            // Without a sortOrder, the staging row's position is used.
            category.DisplayOrder = WixJson.Int(json, "sortOrder") ?? row.SortOrder;
            category.Published = visible;
        }

        // Content fields are written only for categories the plugin owns, so categories matched by
        // slug keep their admin content.
        if (isNew || createdByPlugin)
        {
            //fall back to the Ricos rich content when there is no plain description
            var description = WixJson.Str(json, "description");
            if (string.IsNullOrWhiteSpace(description))
                description = await ConvertRicosAsync(context, WixJson.Get(json, "richContent"));

            category.Name = name;
            category.Description = await CleanHtmlAsync(context, description, name);
            category.MetaTitle = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, "seoInformation.title")) ?? name, 400);
            category.MetaDescription = WixJson.Str(json, "seoInformation.description");
            category.LimitedToStores = settings.LimitToTargetStore;
        }

        category.UpdatedOnUtc = updatedAt ?? now;

        var extraJson = new JsonObject { ["parentCategoryId"] = WixJson.Str(json, "parentCategoryId") };
        extraJson["productIds"] = WixJson.TryGet(json, "productIds", out var products) ? JsonNode.Parse(products.GetRawText()) : new JsonArray();
        // New or interrupted categories record this run's id. Others keep the run id from their
        // existing map extra JSON, or 0. SetParentsAsync uses this to touch only this run's
        // categories.
        extraJson["runId"] = isNew || completing ? context.Run.Id : (map == null || string.IsNullOrEmpty(map.ExtraJson) ? null : JsonNode.Parse(map.ExtraJson)?["runId"]?.GetValue<int>()) ?? 0;

        if (isNew)
        {
            // Inserting first gives the category an id. The map is then saved at once with an
            // empty hash and no date, so an interruption is detected on the next run.
            await _categoryService.InsertCategoryAsync(category);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Category, row.SourceKey, nameof(Category), category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, null, string.Empty, extraJson.ToJsonString());
        }
        else
        {
            await _categoryService.UpdateCategoryAsync(category);
        }

        //slug
        if (isNew || completing || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(category.Id, nameof(Category), 0)))
        {
            await _services.SlugHelper.EnsureSlugAsync(category, slug, name);
        }

        await SaveStoreMappingAsync(context, category);

        //picture
        var image = WixJson.Str(json, "primaryMedia");
        // A second update happens only when a picture was obtained and it differs from the current
        // one.
        if (!string.IsNullOrEmpty(image) && (isNew || createdByPlugin))
        {
            var pictureId = await GetOrCreatePictureAsync(context, image, name, WixJson.Str(json, "primaryMediaAltText") ?? name);
            if (pictureId > 0 && category.PictureId != pictureId)
            {
                category.PictureId = pictureId;
                await _categoryService.UpdateCategoryAsync(category);
            }
        }

        // This save stores the update date and hash, which marks the entity as fully migrated.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Category, row.SourceKey, nameof(Category), category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, updatedAt, hash, extraJson.ToJsonString(), GetSourcePath(context, WixJson.Str(json, "uri")));

        // An interrupted category that is now completed counts as inserted.
        return isNew || completing ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    /// <summary>
    /// Rebuilds the category tree from the migrated parentCategoryId links
    /// </summary>
    protected virtual async Task SetParentsAsync(MigrationContext context)
    {
        var settings = context.Settings;
        // Maps are read in batches after the last seen map id, and afterId advances with each map.
        var afterId = 0;
        var moved = 0;

        while (true)
        {
            var maps = await _services.MapService.GetForUndoAsync(context.Run.Id, context.StoreId, [WixEntityType.Category], afterId, WixMigrationDefaults.LoadBatchDefault);
            if (!maps.Any())
                break;

            foreach (var map in maps)
            {
                afterId = map.Id;
                if (string.IsNullOrEmpty(map.ExtraJson) || JsonNode.Parse(map.ExtraJson) is not JsonObject extra)
                    continue;

                // This is the source parent id stored during loading. Categories without one stay
                // where loading put them.
                var parentId = extra["parentCategoryId"]?.GetValue<string>();
                if (string.IsNullOrEmpty(parentId))
                    continue;

                //only touch categories of this run unless admin-editable fields may be overwritten
                if ((extra["runId"]?.GetValue<int>() ?? 0) != context.Run.Id && !settings.OverwriteAdminEditableFields)
                    continue;

                var category = await _categoryService.GetCategoryByIdAsync(map.NopEntityId);
                // Resolves the source parent to its nopCommerce id. A result of 0 means the parent
                // was not migrated.
                var parentMapId = await _services.MapService.GetNopIdAsync(context.StoreId, WixKey.For("category", parentId));
                // Skips missing categories, unmapped parents, self-parenting and links that are
                // already correct.
                if (category == null || parentMapId == 0 || parentMapId == category.Id || category.ParentCategoryId == parentMapId)
                    continue;

                // On a loop, a warning is logged and the category keeps its current parent.
                if (await CreatesLoopAsync(category.Id, parentMapId))
                {
                    await WarnAsync(context, "Could not set the parent of category '" + category.Name + "' because it would create a loop", entityType: WixEntityType.Category, key: map.SourceKey, nopEntityId: category.Id);
                    continue;
                }

                category.ParentCategoryId = parentMapId;
                await _categoryService.UpdateCategoryAsync(category);
                moved++;
            }

            // A heartbeat is sent after each batch.
            await HeartbeatIfDueAsync(context);
        }

        if (moved > 0)
            await LogAsync(context, MigrationLogLevel.Info, $"{moved} categories had their parent set");
    }

    /// <summary>
    /// Publishes the store's main categories menu and hides every other menu of the same type
    /// </summary>
    protected virtual async Task PublishCategoriesMenuAsync(MigrationContext context)
    {
        // Runs only when the step loaded at least one category and the helper reports the store as
        // empty.
        if (context.Step.Succeeded == 0 || !await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            return;

        var (nopMenus, otherMenus) = await _menuHelper.GetMenusAsync(context.StoreId, MenuType.CategoriesMenu);
        // If any menu in the second list from the helper is published, the menus are left as they
        // are.
        if (otherMenus.Any(menu => menu.Published))
            return;

        // Only the first menu that displays all categories is considered. If publishing it fails,
        // nothing else changes.
        var categoriesMenu = nopMenus.FirstOrDefault(menu => menu.DisplayAllCategories);
        if (categoriesMenu == null || !await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, categoriesMenu, true))
            return;

        await LogAsync(context, MigrationLogLevel.Info, "The menu '" + categoriesMenu.Name + "' was published as the main menu", entityType: WixEntityType.NopMenu, nopEntityId: categoriesMenu.Id);

        // The other published menus from the same list are hidden, and each hide that succeeds is
        // logged.
        foreach (var menu in nopMenus.Where(menu => menu.Id != categoriesMenu.Id && menu.Published))
        {
            if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, menu, false))
                await LogAsync(context, MigrationLogLevel.Info, $"The menu '{menu.Name}' was hidden because the menu '{categoriesMenu.Name}' is published", entityType: WixEntityType.NopMenu, nopEntityId: menu.Id);
        }
    }

    #endregion

    #region IEntityMigrator

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var source = RequireCatalog(context);
        var catalogContext = GetCatalogContext(context);

        //the V3 catalog allows larger pages
        var pageSize = source.Version == WixCatalogVersion.V3 ? WixMigrationDefaults.LargePageSize : WixMigrationDefaults.MaxPageSize;

        // Each source category becomes a root staging row keyed by "category" and its id, with its
        // page position.
        var rows = await ExtractPagedAsync(context, "categories", pageSize,
            (cursor, size) => source.ReadCategoryPagesAsync(catalogContext, cursor, size, context.CancellationToken),
            (category, position) => RootRow(context, WixEntityType.Category, WixKey.For("category", WixJson.Str(category, "id")), position, category));

        await EndExtractAsync(context, rows);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        //parents are linked in a second pass
        await LoadRootsAsync(context, [WixEntityType.Category], WixMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadCategoryAsync(context, row, json));
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Parents are linked from the stored source ids only for V3 catalogs, and the menu step
        // runs for every version.
        if (context.CatalogVersion == WixCatalogVersion.V3)
            await SetParentsAsync(context);

        await PublishCategoriesMenuAsync(context);
    }

    #endregion
}

using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;
using Nop.Services.Menus;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// Taxonomy and Manage-Menus helpers.
/// </summary>
public class MenuHelper
{
    protected readonly ICategoryService _categoryService;
    protected readonly IMenuService _menuService;
    protected readonly MigrationMapService _mapService;

    public MenuHelper(ICategoryService categoryService,
        IMenuService menuService,
        MigrationMapService mapService)
    {
        _categoryService = categoryService;
        _menuService = menuService;
        _mapService = mapService;
    }

    /// <summary>
    /// Whether the category structure has been emptied of data: no category lies outside those that
    /// the plugin created.
    /// </summary>
    public virtual async Task<bool> IsEmptyStoreAsync(int storeId)
    {
        var importedIds = (await _mapService.GetByTypeAsync(storeId, WixEntityType.Category))
            .Where(map => map.CreatedByPlugin && map.NopEntityName == nameof(Category))
            .Select(map => map.NopEntityId)
            .ToHashSet();

        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        return categories.All(category => importedIds.Contains(category.Id));
    }

    /// <summary>
    /// Splits the menus by the exclusion ledger: catalog menus the plugin created and the rest, which
    /// belong to the store owner.
    /// </summary>
    public virtual async Task<(IList<Menu> OwnerMenus, IList<Menu> ImportedMenus)> GetMenusAsync(int storeId,
        MenuType menuType)
    {
        var maps = await _mapService.GetByTypeAsync(storeId, WixEntityType.NopMenu);
        var importedIds = maps
            .Where(map => map.CreatedByPlugin && map.NopEntityName == nameof(Menu))
            .Select(map => map.NopEntityId)
            .ToHashSet();

        var menus = await _menuService.GetAllMenusAsync(menuType, 0, true, 0, int.MaxValue);
        return (menus.Where(menu => !importedIds.Contains(menu.Id)).ToList(),
            menus.Where(menu => importedIds.Contains(menu.Id)).ToList());
    }

    /// <summary>
    /// Sets a menu to the requested published state. Records the state before (so it can be restored)
    /// and what the plugin wrote; a menu that no longer holds the state the plugin wrote is left alone.
    /// Returns whether the menu was changed.
    /// </summary>
    public virtual async Task<bool> SetPublishedAsync(int storeId, int runId, Menu menu, bool published)
    {
        var entityKey = $"{WixMigrationDefaults.NopMenuKeyPrefix}{menu.Id}";
        var map = await _mapService.GetAsync(storeId, entityKey);

        var extra = (string.IsNullOrEmpty(map?.ExtraJson) ? null : JsonNode.Parse(map.ExtraJson) as JsonObject)
            ?? new JsonObject();

        if (extra[WixMigrationDefaults.ExtraMenuPublished] is JsonValue modified &&
            modified.GetValue<bool>() != menu.Published)
            return false;

        if (menu.Published == published)
            return false;

        if (extra[WixMigrationDefaults.ExtraBeforeRunPublished] is null)
            extra[WixMigrationDefaults.ExtraBeforeRunPublished] = menu.Published;

        if (map?.RunId != runId)
            extra[WixMigrationDefaults.ExtraAfterRunPublished] = menu.Published;

        extra[WixMigrationDefaults.ExtraMenuPublished] = published;
        menu.Published = published;
        await _menuService.UpdateMenuAsync(menu);

        await _mapService.SaveAsync(storeId, WixEntityType.NopMenu, entityKey, nameof(Menu), menu.Id, runId,
            extraJson: extra.ToJsonString());

        return true;
    }

    /// <summary>
    /// Sets a shared menu to its captured published state. Returns whether the menu was changed; a
    /// capture that is absent was not taken by this plugin and is left alone.
    /// </summary>
    public virtual async Task<bool> RestoreAsync(MigrationMap map, bool beforeRun)
    {
        if (map.CreatedByPlugin || map.NopEntityName != nameof(Menu) || string.IsNullOrEmpty(map.ExtraJson))
            return false;

        var extra = JsonNode.Parse(map.ExtraJson) as JsonObject;
        var valueKey = (beforeRun ? WixMigrationDefaults.ExtraBeforeRunPublished : WixMigrationDefaults.ExtraAfterRunPublished);

        if (extra?[valueKey] is not JsonValue captured)
            return false;

        var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
        if (menu is null || menu.Deleted)
            return false;

        menu.Published = captured.GetValue<bool>();
        await _menuService.UpdateMenuAsync(menu);
        return true;
    }
}

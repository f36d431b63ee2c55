/*
 * Inventory is refreshed for Wix products already mapped to nopCommerce, and the step is skipped
 * when the same run also migrates products. Extraction reads inventory pages for the mapped
 * product ids and stages one root row per inventory item. Loading walks each item's variants and
 * finds each variant's mapped entity. It then either writes stock and backorder flags onto
 * attribute combinations, or sets the inventory method and stock of a plain product, per warehouse
 * where it uses several. Each quantity change adds a stock history entry carrying its delta.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Applies Wix inventory to the nopCommerce products and attribute combinations that earlier
/// steps mapped, recording each quantity change in the stock history.
/// </summary>
public class InventoryMigrator : EntityMigratorBase
{
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;

    public InventoryMigrator(
        MigrationServices services,
        IProductAttributeService productAttributeService,
        IProductService productService) : base(services)
    {
        _productAttributeService = productAttributeService;
        _productService = productService;
    }

    /// <summary>
    /// Brings the product itself to the inventory a Wix product without variants reports.
    /// </summary>
    protected async Task<bool> UpdateProductStockAsync(
        MigrationContext context,
        Product product,
        JsonElement variant)
    {
        // Only these two methods are handled; a product using any other inventory method is left
        // as is and reports no change.
        if (product.ManageInventoryMethod != ManageInventoryMethod.DontManageStock
            && product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
        {
            return false;
        }

        var tracked = WixJson.Bool(variant, "trackQuantity");
        var inStock = WixJson.Bool(variant, "inStock", true);

        // Untracked and in stock gives DontManageStock. Untracked but out of stock gives
        // ManageStock, with a total of 0 below, so the product shows as out of stock.
        var method = tracked || !inStock
            ? ManageInventoryMethod.ManageStock
            : ManageInventoryMethod.DontManageStock;

        var changed = false;

        if (product.ManageInventoryMethod != method)
        {
            product.ManageInventoryMethod = method;

            changed = true;
        }

        // With stock unmanaged no quantity is written, and the product is saved only when its
        // method changed.
        if (method == ManageInventoryMethod.DontManageStock)
        {
            if (changed)
                await _productService.UpdateProductAsync(product);

            return changed;
        }

        // A tracked variant with no quantity also yields 0.
        var total = tracked ? (WixJson.Int(variant, "quantity") ?? 0) : 0;

        // A location reaches its warehouse through the map; unmapped locations are skipped.
        if (product.UseMultipleWarehouses && tracked)
        {
            // The product is saved here so a method change persists. This branch never touches
            // product.StockQuantity, only the per-warehouse records.
            if (changed)
                await _productService.UpdateProductAsync(product);

            var records = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);

            foreach (var location in WixJson.Nodes(variant, "locations"))
            {
                var warehouseId = await _services.MapService.GetNopIdAsync(
                    context.StoreId,
                    WixKey.For("loc", WixJson.Str(location, "locationId")));

                if (warehouseId == 0)
                    continue;

                var quantity = WixJson.Int(location, "quantity") ?? 0;

                var record = records.FirstOrDefault(item => item.WarehouseId == warehouseId);
                // A warehouse without a record counts as 0, so inserting 5 logs +5. Inserting 0
                // creates the record with no history entry.
                var old = record?.StockQuantity ?? 0;

                if (record == null)
                {
                    await _productService.InsertProductWarehouseInventoryAsync(new ProductWarehouseInventory
                    {
                        ProductId = product.Id,
                        WarehouseId = warehouseId,
                        StockQuantity = quantity
                    });
                }
                else if (record.StockQuantity != quantity)
                {
                    record.StockQuantity = quantity;

                    await _productService.UpdateProductWarehouseInventoryAsync(record);
                }

                // A record going from 3 to 8 logs +5 with a new level of 8 for that warehouse. One
                // changed location is enough to report the product as changed.
                if (old != quantity)
                {
                    await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - old,
                        quantity, warehouseId, message: "WIX import");

                    changed = true;
                }
            }

            return changed;
        }

        // This is also reached by a multi-warehouse product whose variant is untracked; its single
        // stock is then driven to 0.
        if (product.StockQuantity == total)
        {
            if (changed)
                await _productService.UpdateProductAsync(product);

            return changed;
        }

        // The old value is kept to compute the delta, so going from 10 to 4 logs -6 against the
        // product's own warehouse.
        var previous = product.StockQuantity;

        product.StockQuantity = total;

        await _productService.UpdateProductAsync(product);

        await _productService.AddStockQuantityHistoryEntryAsync(product, total - previous, total,
            product.WarehouseId, message: "WIX import");

        return true;
    }

    /// <summary>
    /// The row counts as updated when at least one variant changed anything and is skipped
    /// otherwise. Variants with no map, or whose product is missing or deleted, are passed over.
    /// </summary>
    protected async Task<LoadResult> LoadInventoryAsync(
        MigrationContext context,
        MigrationStaging row,
        JsonElement json)
    {
        var settings = context.Settings;
        var productId = WixJson.Str(json, "productId");

        var updated = 0;

        foreach (var variant in WixJson.Nodes(json, "variants"))
        {
            var map = await _services.MapService.GetAsync(context.StoreId,
                WixKey.ForVariant(productId, WixJson.Str(variant, "variantId")));

            if (map == null)
                continue;

            // A positive parent id means the map points at a combination, so its product is the
            // parent; otherwise the mapped id is the product itself.
            var product = await _productService.GetProductByIdAsync(map.ParentNopEntityId > 0
                ? map.ParentNopEntityId
                : map.NopEntityId);

            if (product == null || product.Deleted)
                continue;

            if (map.NopEntityName == nameof(ProductAttributeCombination))
            {
                // A variant may cover several combinations, and each of them gets the same stock.
                var extra = WixJson.Parse(
                    string.IsNullOrEmpty(map.ExtraJson) ? "{}" : map.ExtraJson);

                // ExtraJson {"combinations":[12,15]} with NopEntityId 12 gives [12, 15].
                // Non-numeric entries are dropped, and empty ExtraJson leaves only NopEntityId.
                var combinations = WixJson.Nodes(extra, "combinations")
                    .Where(id => id.ValueKind == JsonValueKind.Number)
                    .Select(id => id.GetInt32())
                    .Append(map.NopEntityId)
                    .Distinct()
                    .ToList();

                var tracked = WixJson.Bool(variant, "trackQuantity");

                var stock = tracked ? WixJson.Int(variant, "quantity") ?? 0 : 0;

                // && binds tighter than ||. Out-of-stock orders are allowed when the variant is
                // backorderable and the setting is on, or when it is untracked and in stock.
                var allowOutOfStock = WixJson.Bool(variant, "backorderable") && settings.AllowBackordersForPreorder
                    || !tracked && WixJson.Bool(variant, "inStock", true);

                var variantUpdated = false;

                foreach (var combinationId in combinations)
                {
                    var combination = await _productAttributeService
                        .GetProductAttributeCombinationByIdAsync(combinationId);

                    // Ids that resolve to another product's combination are ignored.
                    if (combination == null || combination.ProductId != product.Id)
                        continue;

                    // Compare and write the two fields together.
                    if (combination.StockQuantity == stock
                        && combination.AllowOutOfStockOrders == allowOutOfStock)
                    {
                        continue;
                    }

                    var old = combination.StockQuantity;

                    combination.StockQuantity = stock;
                    combination.AllowOutOfStockOrders = allowOutOfStock;

                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);

                    if (old != stock)
                    {
                        // Warehouse 0 is passed and the combination id is given, so the entry
                        // refers to the combination rather than a warehouse.
                        await _productService.AddStockQuantityHistoryEntryAsync(product,
                            stock - old,
                            stock,
                            0,
                            message: "WIX import",
                            combinationId: combination.Id);
                    }

                    variantUpdated = true;
                }

                // The count is per variant, however many combinations it touched.
                if (variantUpdated)
                    updated++;

                continue;
            }

            if (await UpdateProductStockAsync(context, product, variant))
                updated++;
        }

        return updated > 0 ? LoadResult.Updated(0) : LoadResult.Skipped("Nothing to update");
    }

    public override MigrationStepType StepType => MigrationStepType.Inventory;

    public override async Task<int?> CountAsync(MigrationContext context)
    {
        // For other catalog versions the total already recorded for this step in the context is
        // used.
        if (context.CatalogVersion == WixCatalogVersion.V3)
        {
            // V3 reads inventory for the mapped products, so their number is the count.
            var maps = await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.Product);

            return maps.Count;
        }

        return context.GetCount(StepType).Total;
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        // Inventory brings the products imported earlier up to date; a run that migrates
        // the products imports their stock with them.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Products))
        {
            // Throwing marks the step as skipped instead of extracting.
            throw new MigrationStepSkippedException("Products were migrated in this run with their stock");
        }

        await BeginExtractAsync(context);

        var source = RequireCatalog(context);
        var catalogContext = GetCatalogContext(context);

        // Inventory is read for the mapped products.
        var maps = await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.Product);

        // Ids are deduplicated ignoring case and then sorted ordinally, so the same set of maps
        // always yields the same list to page through.
        var productIds = maps
            .Select(map => WixKey.Id(map.SourceKey))
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        // Paging starts from an empty cursor, with the page size chosen by catalog version. Each
        // inventory item becomes a root row keyed by its productId at its position.
        var count = await ExtractPagedAsync(context, "", source.Version == WixCatalogVersion.V3
                ? WixMigrationDefaults.IdsPerBatchCall
                : WixMigrationDefaults.MaxPageSize,
            (cursor, pageSize) => source.ReadInventoryPagesAsync(catalogContext, productIds, cursor, pageSize, context.CancellationToken),
            (inventory, position) => RootRow(context, WixEntityType.InventoryItem,
                WixKey.For(nameof(WixEntityType.InventoryItem), WixJson.Str(inventory, "productId")), position, inventory));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Location and variant maps are preloaded before any row is loaded, since every row looks
        // up variant maps and, for multi-warehouse products, location maps.
        await _services.MapService.PreloadAsync(context.StoreId, WixEntityType.Location);
        await _services.MapService.PreloadAsync(context.StoreId, WixEntityType.ProductVariant);

        await LoadRootsAsync(context, [WixEntityType.InventoryItem], WixMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadInventoryAsync(context, row, json));
    }
}

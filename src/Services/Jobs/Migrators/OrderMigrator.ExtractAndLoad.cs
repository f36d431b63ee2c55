/*
 * Extract and load phases of the order migrator. Extract pages through the Wix orders endpoint,
 * stages each order as a root row keyed by its Wix id and lets AddChildrenAsync stage the child
 * rows of each page. Load first preloads the map entries for the entity types an order refers to.
 * It then loads the staged orders in batches, fetching the map rows of a batch's source keys
 * before each order of that batch is loaded. DescribeLine turns one Wix description line into a
 * single-line name and value pair.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using Nop.Core.Domain.Orders;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// BeginExtractAsync and EndExtractAsync bracket the paging call, and the count returned by the
    /// paging is handed to EndExtractAsync.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // The null-forgiving operator on the id assumes every Wix order carries an id; it keys the
        // root row, so duplicate ids would collapse onto one key.
        var pulled = await ExtractPagedAsync(context, WixEndpoints.Orders, BuildSearch(context.Settings),
            (order, pos) => RootRow(context, WixEntityType.Order, WixKey.For(WixEntityType.Order, WixJson.Str(order, "id")!), pos, order),
            items => AddChildrenAsync(context, items));
        await EndExtractAsync(context, pulled);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // This warning only appears in WixNumber mode with a blank prefix; WarnOnceAsync keys it
        // as "order-number", so the message is meant to show once, not once per order.
        if (context.Settings.OrderNumberMode == OrderNumberMode.WixNumber && string.IsNullOrWhiteSpace(context.Settings.OrderNumberPrefix))
            await WarnOnceAsync(context, "order-number", "{OrderNumber} will be identical to the Wix order number, which is also a nopCommerce route paging token; enter a prefix to avoid URL conflicts.");

        // Order mapping resolves products, variants and members.
        foreach (var type in new[] { WixEntityType.ProductVariant, WixEntityType.Product, WixEntityType.Member, WixEntityType.Contact, WixEntityType.Coupon, WixEntityType.Location })
            await _services.MapService.PreloadAsync(context.StoreId, type);

        // The prepareBatch callback fetches the map rows for all source keys of the batch in one
        // call before loadOne runs for each row.
        await LoadRootsAsync(context, [WixEntityType.Order], WixMigrationDefaults.LoadBatchOrders,
            prepareBatch: batch => _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.SourceKey)),
            loadOne: (row, json) => LoadOrderAsync(context, row, json));
    }

    /// <summary>
    /// Each part of the pair takes the first path in its chain that yields a value, for example
    /// "name.original" before "description"; both are then passed through HtmlHelper.SingleLine.
    /// </summary>
    protected static (string Name, string Value) DescribeLine(JsonElement line)
    {
        var name = WixJson.Str(line, "name.original")
                   ?? WixJson.Str(line, "description")
                   ?? WixJson.Str(line, "productName.name")
                   ?? WixJson.Str(line, "productName");
        var value = WixJson.Str(line, "plainText.original")
                    ?? WixJson.Str(line, "colorInfo.original")
                    ?? WixJson.Str(line, "plainTextValue.original")
                    ?? WixJson.Str(line, "color");
        return (HtmlHelper.SingleLine(name), HtmlHelper.SingleLine(value));
    }
}

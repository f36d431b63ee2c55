/*
 * Re-syncs an order that was already imported: it records the order's status values, reapplies Wix
 * statuses and shipments, and reports whether anything changed. The order is persisted between
 * SetStatusesAsync, which only sets fields, and SaveShipmentsAsync.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    protected async Task<LoadResult> UpdateOrderAsync(
        MigrationContext context, Order order, MigrationStaging row, JsonElement json, string currencyCode)
    {
        // These values are captured before SetStatusesAsync overwrites them on the order, so the
        // change test below can compare old and new.
        PaymentStatus paymentStatus = order.PaymentStatus;
        ShippingStatus shippingStatus = order.ShippingStatus;
        OrderStatus orderStatus = order.OrderStatus;
        decimal refunded = order.RefundedAmount;

        await SetStatusesAsync(context, order, json, currencyCode);
        // Must come after SetStatusesAsync, since that method does not save the order.
        await _orderService.UpdateOrderAsync(order);
        int shipments = await SaveShipmentsAsync(context, order, json);

        // Any status or refund difference, or at least one new shipment, counts as a change. For
        // example, a new fulfillment alone gives shipments = 1, so changed is true.
        bool changed = paymentStatus != order.PaymentStatus
            || shippingStatus != order.ShippingStatus
            || orderStatus != order.OrderStatus
            || refunded != order.RefundedAmount
            || shipments > 0;

        // A note is added only on a real change, so rerunning with identical Wix data adds no
        // duplicate notes. The refunded amount uses the invariant culture so its decimal separator
        // does not depend on the server's culture.
        if (context.Settings.ImportOrderNotes && changed)
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Wix status sync. Fulfillment: {WixJson.Str(json, "fulfillmentStatus")}, Payment: {WixJson.Str(json, "paymentStatus")}, Refunded amount: {order.RefundedAmount.ToString(CultureInfo.InvariantCulture)}" + (shipments > 0 ? $", recorded {shipments} shipment(s)" : string.Empty),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

        // The map is refreshed even when nothing changed, and it stores the Wix updated date and
        // the content hash of the staged row.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Order, row.SourceKey, nameof(Order), order.Id, context.Run.Id, true, WixJson.Str(json, "id"), 0, WixJson.Date(json, "updatedDate"), MigrationMapService.GetContentHash(row.Json));
        // An unchanged order is reported as Skipped but still carries its id.
        return changed ? LoadResult.Updated(order.Id) : LoadResult.Skipped(null, order.Id);
    }

    protected record PreparedItem(
        OrderItem Item, string LineKey, JsonElement Line, Product Product, bool IsPlaceholder, ProductAttributeCombination? Combination);
}

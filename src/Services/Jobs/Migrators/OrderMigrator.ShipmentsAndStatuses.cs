/*
 * Turns the fulfillment and payment data of a Wix order into nopCommerce shipments and order
 * status fields. GetShipmentWarehouseIdAsync resolves one warehouse id per run and caches it in
 * the context, and SaveShipmentsAsync stamps that id on every shipment item it creates.
 * SaveShipmentsAsync loads the order's items lazily, and only once. It saves a map under a
 * fulfillment key for each shipment, so a later run skips any fulfillment that already has a
 * shipment. SetStatusesAsync only changes the order object in memory, so the caller has to persist
 * the order afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports Wix orders into nopCommerce orders, with statuses, payment transactions, shipments
/// and Wix ⇄ nopCommerce ID mappings
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Gets the warehouse assigned to order shipments: the first migrated location with pickup enabled,
    /// otherwise the default warehouse
    /// </summary>
    protected async Task<int> GetShipmentWarehouseIdAsync(MigrationContext context)
    {
        // The result is cached in the context under ShipmentWarehouseId, so the location maps are
        // scanned once per context. Later calls return the cached id even if location maps are
        // added afterwards.
        return await context.GetOrAddAsync(MigrationCacheKeys.ShipmentWarehouseId,
            async () =>
            {
                // Locations are checked in the order the map service returns them, and the first
                // one with pickup enabled wins.
                var locations = await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.Location);
                foreach (var location in locations)
                {
                    // If a location's ExtraJson cannot be parsed, the JsonException is swallowed
                    // and the loop moves on to the next location, so one bad map does not stop the
                    // lookup.
                    try
                    {
                        // A null ExtraJson is parsed as an empty object.
                        if (WixJson.Bool(WixJson.Parse(location.ExtraJson ?? "{}"), WixProperty.PickupEnabled))
                            return location.NopEntityId;
                    }
                    catch (JsonException)
                    {
                    }
                }

                // This is the fallback when no location has pickup enabled. A negative setting is
                // clamped, so -1 becomes 0.
                return Math.Max(0, context.Settings.DefaultWarehouseId);
            });
    }

    /// <summary>
    /// Creates shipments from Wix fulfillments; fully fulfilled orders without a fulfillment list can
    /// receive a synthetic shipment through <see cref="WixMigrationSettings.CreateShipmentsForFulfilledOrders"/>
    /// </summary>
    protected async Task<int> SaveShipmentsAsync(MigrationContext context, Order order, JsonElement json)
    {
        var settings = context.Settings;
        var orderId = WixJson.Str(json, WixProperty.Id);
        var created = 0;
        // Stays null until a shipment is actually built, so orders with nothing to ship never load
        // their items.
        IList<OrderItem> orderItems = null;
        var warehouseId = await GetShipmentWarehouseIdAsync(context);
        // Read even when CreateShipmentsFromFulfillments is off, because the synthetic branch
        // below needs to know whether the list is empty.
        var fulfillments = GetFulfillments(json);

        if (settings.CreateShipmentsFromFulfillments)
            foreach (var fulfillment in fulfillments)
            {
                // The key combines the Wix order id and the fulfillment id. A fulfillment with no
                // id is skipped. So is a key that already has a map, which means an earlier run
                // created that shipment and a rerun must not add it again.
                var key = WixKey.ForFulfillment(orderId, WixJson.Str(fulfillment, WixProperty.Id));
                if (string.IsNullOrEmpty(WixJson.Str(fulfillment, WixProperty.Id)) ||
                    await _services.MapService.GetAsync(context.StoreId, key) != null)
                    continue;

                orderItems ??= await _orderService.GetOrderItemsAsync(order.Id);
                var lines = new List<(OrderItem Item, int Quantity)>();
                foreach (var line in WixJson.Nodes(fulfillment, WixProperty.LineItems))
                {
                    // Each Wix line item is resolved to a nop order item through the map saved
                    // when the order's items were imported. Lines with no mapped item that matches
                    // one of this order's items are left out.
                    var orderItemId = await _services.MapService.GetNopIdAsync(context.StoreId,
                        WixKey.ForOrderItem(orderId, WixJson.Str(line, WixProperty.Id)));
                    var item = orderItems.FirstOrDefault(item => item.Id == orderItemId);
                    if (item != null)
                        lines.Add((item, Math.Max(1, WixJson.Int(line, WixProperty.Quantity) ?? item.Quantity)));
                }

                // If none of the fulfillment's lines matched, nothing is created and no map is
                // saved, so a later run tries this fulfillment again.
                if (!lines.Any())
                    continue;

                // The delivery date is set to the ship date only when the status is FULFILLED (in
                // any letter case) or the delivered flag is set. CreatedOnUtc falls back to the
                // current time when there is no ship date.
                var fulfillmentStatus = WixJson.Str(fulfillment, WixProperty.Status);
                var shipment = new Shipment
                {
                    OrderId = order.Id,
                    TrackingNumber = CommonHelper.EnsureMaximumLength(WixJson.Str(fulfillment, WixProperty.TrackingNumber), 400),
                    TotalWeight = lines.Sum(line => line.Item.ItemWeight.GetValueOrDefault() * line.Quantity),
                    ShippedDateUtc = WixJson.Date(fulfillment, WixProperty.ShipDate),
                    DeliveryDateUtc = string.Equals(fulfillmentStatus, "FULFILLED", StringComparison.OrdinalIgnoreCase) ||
                                      WixJson.Bool(fulfillment, WixProperty.Delivered)
                        ? WixJson.Date(fulfillment, WixProperty.ShipDate)
                        : null,
                    AdminComment = $"Wix fulfillment {WixJson.Str(fulfillment, WixProperty.Id)} ({WixJson.Str(fulfillment, WixProperty.FulfillmentStatus)}) {fulfillmentStatus}",
                    CreatedOnUtc = WixJson.Date(fulfillment, WixProperty.ShipDate) ?? DateTime.UtcNow
                };
                // The shipment is inserted first so that shipment.Id exists before the items and
                // the map refer to it.
                await _shipmentService.InsertShipmentAsync(shipment);

                foreach (var (item, quantity) in lines)
                    await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                    {
                        ShipmentId = shipment.Id,
                        OrderItemId = item.Id,
                        Quantity = quantity,
                        WarehouseId = warehouseId
                    });

                var trackingUrl = WixJson.Str(fulfillment, WixProperty.TrackingUrl);
                if (!string.IsNullOrEmpty(trackingUrl))
                    await _services.GenericAttributeService.SaveAttributeAsync(shipment,
                        WixMigrationDefaults.ShipmentTrackingUrlAttribute, trackingUrl);

                // The map is written only after the shipment and its items exist. It records the
                // order id as the parent entity.
                await _services.MapService.SaveAsync(context.StoreId, WixEntityType.OrderFulfillment, key,
                    WixMigrationDefaults.NopTypeShipment, shipment.Id, context.Run.Id, true, null, order.Id);
                created++;
            }

        // A single synthetic shipment is built only when all of these hold: the setting is on, Wix
        // gave no fulfillment list, the order is not archived, its fulfillment status is
        // FULFILLED, and RequiresShipping reports that it ships.
        if (settings.CreateShipmentsForFulfilledOrders &&
            !fulfillments.Any() &&
            string.IsNullOrEmpty(WixJson.Str(json, WixProperty.ArchivedOn)) &&
            string.Equals(WixJson.Str(json, WixProperty.FulfillmentStatus), "FULFILLED", StringComparison.OrdinalIgnoreCase) &&
            RequiresShipping(json))
        {
            // The fixed fulfillment id "synthetic" allows at most one such shipment per order
            // across runs.
            var key = WixKey.ForFulfillment(orderId, "synthetic");
            if (await _services.MapService.GetAsync(context.StoreId, key) == null)
            {
                orderItems ??= await _orderService.GetOrderItemsAsync(order.Id);
                if (orderItems.Any())
                {
                    // The ship date comes from the first SENT_SHIPMENT activity. If that activity
                    // gives no ship date, the order's last-updated date is used.
                    var shippedAt = WixJson.Date(WixJson.Nodes(json, WixProperty.Activities)
                            .FirstOrDefault(activity => string.Equals(WixJson.Str(activity, WixProperty.Type), "SENT_SHIPMENT", StringComparison.OrdinalIgnoreCase)),
                        WixProperty.ShipDate) ?? WixJson.Date(json, WixProperty.LastUpdated);
                    // The synthetic shipment covers every order item at its full quantity, and its
                    // weight is the sum of weight × quantity.
                    var shipment = new Shipment
                    {
                        OrderId = order.Id,
                        TotalWeight = orderItems.Sum(item => item.ItemWeight.GetValueOrDefault() * item.Quantity),
                        ShippedDateUtc = shippedAt,
                        AdminComment = "Wix fulfillment reported without a fulfillment list",
                        CreatedOnUtc = shippedAt ?? DateTime.UtcNow
                    };
                    await _shipmentService.InsertShipmentAsync(shipment);

                    foreach (var item in orderItems)
                        await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                        {
                            ShipmentId = shipment.Id,
                            OrderItemId = item.Id,
                            Quantity = item.Quantity,
                            WarehouseId = warehouseId
                        });

                    await _services.MapService.SaveAsync(context.StoreId, WixEntityType.OrderFulfillment, key,
                        WixMigrationDefaults.NopTypeShipment, shipment.Id, context.Run.Id, true, null, order.Id);
                    created++;
                }
            }
        }

        // The number of shipments created by this call. Fulfillments that already had a map are
        // not counted.
        return created;
    }

    /// <summary>
    /// Derives the nopCommerce payment, shipping and order statuses, the refunded amount,
    /// authorization and capture transactions, the paid date and the masked credit card details
    /// </summary>
    protected async Task SetStatusesAsync(MigrationContext context, Order order, JsonElement json, string currencyCode)
    {
        // The shipping status is read from Wix first, then promoted below.
        order.PaymentStatus = GetPaymentStatus(json);
        order.ShippingStatus = GetShippingStatus(json);
        // An order that Wix reports as FULFILLED, and that carries shipping info, is raised from
        // NotYetShipped to Shipped.
        if (order.ShippingStatus == ShippingStatus.NotYetShipped &&
            WixJson.Get(json, WixProperty.ShippingInfo).HasValue &&
            string.Equals(WixJson.Str(json, WixProperty.FulfillmentStatus), "FULFILLED", StringComparison.OrdinalIgnoreCase))
            order.ShippingStatus = ShippingStatus.Shipped;
        // Runs after the promotion above, so the order status sees the adjusted shipping status.
        order.OrderStatus = GetOrderStatus(json, order.PaymentStatus, order.ShippingStatus);
        // The refunded amount is converted from the order's currency into the primary currency.
        order.RefundedAmount = await ToPrimaryAsync(context,
            WixJson.Money(json, WixProperty.RefundedAmount), currencyCode);

        // Payments that have a parent payment id are left out of the authorization, capture and
        // card lookups below.
        var payments = GetPayments(json)
            .Where(payment => WixJson.Get(payment, WixProperty.ParentPaymentId) == null).ToList();
        // The last AUTHORIZED payment wins. When none matches, LastOrDefault returns a default
        // JsonElement whose ValueKind is Undefined, which is why the Object check is used instead
        // of a null check.
        var authorized = payments.LastOrDefault(payment => GetPaymentState(payment) == "AUTHORIZED");
        if (authorized.ValueKind == JsonValueKind.Object)
        {
            order.AuthorizationTransactionId =
                CommonHelper.EnsureMaximumLength(GetPaymentTransactionId(authorized), 400);
            order.AuthorizationTransactionResult = GetPaymentState(authorized);
        }

        var captured = payments.LastOrDefault(payment => GetPaymentState(payment) == "CAPTURED");
        if (captured.ValueKind == JsonValueKind.Object)
        {
            // The transaction id is cut to 400 characters.
            order.CaptureTransactionId = CommonHelper.EnsureMaximumLength(GetPaymentTransactionId(captured), 400);
            order.CaptureTransactionResult = GetPaymentState(captured);
        }

        // This lookup scans all payments, child payments included, and takes the first PAID one.
        // Without one, Paid, Refunded and PartiallyRefunded orders use the order's paid date,
        // falling back to its create date. Every other status gets no paid date.
        var paid = GetPayments(json).FirstOrDefault(payment => GetPaymentState(payment) == "PAID");
        order.PaidDateUtc = paid.ValueKind == JsonValueKind.Object
            ? WixJson.Date(paid, WixProperty.CreateDate)
            : order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.PartiallyRefunded
                ? WixJson.Date(json, WixProperty.PaidDate) ?? WixJson.Date(json, WixProperty.CreateDate)
                : null;

        // Card details come from the first top-level payment that has last-four digits. For
        // example, digits 4242 give "**** **** **** 4242".
        var card = payments.FirstOrDefault(payment => !string.IsNullOrEmpty(WixJson.Str(payment, WixProperty.CardLastFourDigits)));
        if (card.ValueKind == JsonValueKind.Object)
        {
            order.CardType = WixJson.Str(card, WixProperty.CardType);
            order.MaskedCreditCardNumber = "**** **** **** " + WixJson.Str(card, WixProperty.CardLastFourDigits);
        }

        // These three fields are set on every call, so no card number or CVV is ever kept on the
        // order.
        order.AllowStoringCreditCardNumber = false;
        order.CardNumber = string.Empty;
        order.CardCvv2 = string.Empty;
    }
}

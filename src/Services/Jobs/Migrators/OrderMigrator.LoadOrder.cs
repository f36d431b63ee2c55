/*
 * Loads one staged Wix order into nopCommerce: it applies the import filters, then inserts a new
 * order or updates an existing one and attaches line items, notes, shipments, discount usage and
 * stock changes. The migration map drives the flow. A mapped, non-deleted order with a stored
 * content hash goes to UpdateOrderAsync. A mapped order without a hash is rebuilt in place.
 * Anything else is inserted fresh. Shared run state lives in context.Bag and the map entries, and
 * the map is written twice: once right after insert, then again at the end with the update date
 * and content hash.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Orders;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates orders into nopCommerce.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Inserts or updates the nop order of a staged Wix order, with its items, notes, shipments and discount usage.
    /// </summary>
    protected async Task<LoadResult> LoadOrderAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // The order's own _id wins over the staging key, and sourceKey is what appears in
        // warnings, notes and the map's display value.
        var sourceKey = WixJson.Str(json, "_id") ?? row.SourceKey;

        // Upper-casing lets the comparisons below match the status text in any letter case.
        var status = WixJson.Str(json, "status")?.ToUpperInvariant();
        if (status == "CANCELED" && !settings.ImportCancelledOrders)
            return LoadResult.Skipped("Cancelled order (setting disabled).");
        if (status == "PENDING" && !settings.ImportPendingOrders)
            return LoadResult.Skipped("Pending order (setting disabled).");
        if (WixJson.Bool(json, "archived", false) && !settings.ImportArchivedOrders)
            return LoadResult.Skipped("Archived order (setting disabled).");

        // With no currency on the order, the site currency is used, and either may be null.
        var currencyCode = WixJson.Str(json, "currency") ?? context.Site?.CurrencyCode;
        var currency = await GetCurrencyAsync(context, currencyCode);
        if (IsCurrencyBlocked(context, currency, currencyCode))
            return LoadResult.Skipped($"Order in currency {currencyCode} is blocked.");
        // True only when no nop currency matched and the code is not the primary currency's code.
        // It is handed to BuildNotes, which then adds a note that amounts were copied without
        // conversion.
        var unmappedCurrency = currency == null && !string.Equals(currencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);
        if (unmappedCurrency)
            await WarnOnceAsync(context, "missing-currency:" + currencyCode, $"Order in currency {currencyCode} has no mapping; stored in primary currency.");

        var updatedDate = WixJson.Date(json, "updatedDate");
        // The hash of the raw staged JSON is used to detect source changes on later runs.
        var contentHash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        // The nop order is looked up only when a map entry exists. If the mapped id no longer
        // resolves, the order is treated as new and inserted again.
        var existed = map != null ? await _orderService.GetOrderByIdAsync(map.NopEntityId) : null;
        // A mapped order that is soft-deleted in nop is left alone rather than recreated.
        if (existed is { Deleted: true })
        {
            await WarnAsync(context, $"Skipping rejected order {sourceKey}; selected target is deleted.", WixEntityType.Order,
                row.SourceKey, existed.Id);
            return LoadResult.Skipped("Rejected deleted target.", existed.Id);
        }
        var existedActive = existed is { Deleted: false };
        if (existedActive)
        {
            // ShouldUpdate decides from the map, the source update date and the hash whether an
            // existing order needs work at all.
            if (!ShouldUpdate(context, map, updatedDate, contentHash))
                return LoadResult.Skipped(id: existed!.Id);
            // A stored hash means a normal import finished before, so the lighter update path is
            // enough.
            if (!string.IsNullOrEmpty(map!.ContentHash))
                return await UpdateOrderAsync(context, existed!, row, json, currencyCode);
            // An existing order with no stored hash falls through to the rebuild below. Its items,
            // notes, discounts and stock are re-applied, but the order header is kept.
            await LogAsync(context, MigrationLogLevel.Info,
                $"Existing order {sourceKey} had no stored content hash; rebuilding full import.",
                entityType: WixEntityType.Order, key: row.SourceKey, nopEntityId: existed!.Id);
        }

        // The setting can force tax-inclusive or tax-exclusive prices. Otherwise the order's own
        // priceIncludesTax flag decides, defaulting to false.
        var pricesIncludeTax = settings.PricesIncludeTaxMode switch
        {
            PricesIncludeTaxMode.IncludeTax => true,
            PricesIncludeTaxMode.ExcludeTax => false,
            _ => WixJson.Bool(json, "priceIncludesTax", false)
        };
        var customer = await GetCustomerAsync(context, json);
        var items = await PrepareItemsAsync(context, json, pricesIncludeTax, currencyCode);
        var requiresShipping = RequiresShipping(json);
        // The buyer email is trimmed and falls back to the resolved customer's email.
        var email = WixJson.Str(json, "buyerInfo.email")?.Trim() ?? customer.Email;
        Order order;
        // On a rebuild only the statuses and shipping status are refreshed. Addresses and totals
        // stay as stored.
        if (existedActive)
        {
            order = existed!;
            await SetStatusesAsync(context, order, json, currencyCode);
            if (!requiresShipping)
                order.ShippingStatus = ShippingStatus.ShippingNotRequired;
            await _orderService.UpdateOrderAsync(order);
        }
        else
        {
            // Billing contact details come before buyer contact details, and the recipient falls
            // back through recipientInfo, contactDetails and finally the buyer.
            var buyer = WixJson.Get(json, "billingInfo.contactDetails") ?? WixJson.Get(json, "buyerInfo.contactDetails");
            var recipient = WixJson.Get(json, "recipientInfo") ?? WixJson.Get(json, "contactDetails") ?? buyer;
            var billingData = WixJson.Get(json, "billingInfo.address");
            var shippingData = WixJson.Get(json, "shippingAddress");
            // The billing address falls back to the shipping address data when the order has no
            // billing address.
            var billing = await SaveAddressAsync(context, billingData ?? shippingData, buyer ?? recipient, email, customer);
            var pickupData = WixJson.Get(json, "pickupAddress");
            var hasPickup = WixJson.Get(json, "pickupDetails").HasValue;
            Address? shipping = null, pickupAddress = null;
            // Pickup takes precedence: a pickup order gets only a pickup address, and an order
            // that needs no shipping gets neither address.
            if (requiresShipping && hasPickup)
            {
                pickupAddress = await SaveAddressAsync(context, pickupData, null, email, customer);
            }
            else if (requiresShipping)
            {
                shipping = await SaveAddressAsync(context, shippingData ?? billingData, recipient, email, customer);
            }
            var shippingAmount = WixJson.Money(json, "priceSummary.shipping.amount");
            // The item subtotals sum the prepared nop order items, so they are in whatever amounts
            // PrepareItemsAsync produced and are not passed through ToPrimaryAsync again.
            var itemSubtotalExclTax = items.Sum(item => item.Item.PriceExclTax);
            var itemSubtotalInclTax = items.Sum(item => item.Item.PriceInclTax);
            // The per-line discount sum uses each node's discount_per_unit value as given.
            var lineDiscount = WixJson.Nodes(json, "lineItemDiscounts").Sum(
                line => WixJson.Money(line, "discount_per_unit"));
            // Only applied discounts of type OTHER_DISCOUNT count here. Their amount is taken from
            // amount, then discountAmount, then value.
            var taxableDiscount = WixJson.Nodes(json, "appliedDiscounts")
                .Where(applied => string.Equals(WixJson.Str(applied, "discountType"), "OTHER_DISCOUNT", StringComparison.OrdinalIgnoreCase))
                .Sum(applied => WixJson.MoneyN(applied, "amount") ?? WixJson.MoneyN(applied, "discountAmount") ?? WixJson.Money(applied, "value"));
            // The subtotal discount is what remains of the summary discount after line and
            // OTHER_DISCOUNT amounts, floored at zero. For example, 10 - 3 - 2 gives 5, while 4 -
            // 3 - 2 gives 0.
            var discount = Math.Max(0m, WixJson.Money(json, "priceSummary.discount.amount") - lineDiscount - taxableDiscount);
            var taxGroups = new List<string>();
            // Line items are grouped by tax rate, and a missing rate groups under 0.
            foreach (var group in WixJson.Nodes(json, "lineItems").GroupBy(line => WixJson.Dec(line, "taxRate") ?? 0m))
            {
                var amount = await ToPrimaryAsync(context, group.Sum(line => WixJson.Money(line, "taxAmount")), currencyCode);
                // Rates of 1 or less are read as fractions and scaled to percent, so 0.2 becomes
                // 20 while 20 stays 20. Two lines at 0.2 with tax 1.5 and 2 produce the entry
                // "20:3.5" after ToPrimaryAsync.
                var rate = group.Key <= 1m ? group.Key * 100m : group.Key;
                taxGroups.Add($"{rate.ToString("0.###", CultureInfo.InvariantCulture)}:{amount.ToString("0.###", CultureInfo.InvariantCulture)}");
            }
            var paymentFee = WixJson.Money(json, "paymentFee");
            // When additionalFees nodes exist, the incl-tax fee is their sum of priceWithTax or
            // totalFee. Otherwise the order-level paymentFee is used for both fee fields.
            var additionalFees = WixJson.Nodes(json, "additionalFees").Any()
                ? WixJson.Nodes(json, "additionalFees").Sum(fee => WixJson.MoneyN(fee, "priceWithTax") ?? WixJson.Money(fee, "totalFee"))
                : paymentFee;
            // The excl-tax fee prefers priceBeforeTax and falls back to the incl-tax values.
            var additionalFeesExclTax = WixJson.Nodes(json, "additionalFees").Any()
                ? WixJson.Nodes(json, "additionalFees").Sum(fee => WixJson.MoneyN(fee, "priceBeforeTax") ?? WixJson.MoneyN(fee, "priceWithTax") ?? WixJson.Money(fee, "totalFee"))
                : paymentFee;
            // The Wix identifiers and payment method are kept as custom values shown everywhere,
            // so the source order can be traced from nop.
            var customValues = new CustomValues();
            customValues.Add(new CustomValue("Wix order ID", sourceKey, CustomValueDisplayLocation.All, false, null));
            customValues.Add(new CustomValue("Wix ID", WixJson.Str(json, "id") ?? string.Empty, CustomValueDisplayLocation.All, false, null));
            customValues.Add(new CustomValue("Wix order number", WixJson.Str(json, "number") ?? string.Empty, CustomValueDisplayLocation.All, false, null));
            customValues.Add(new CustomValue("Wix payment method",
                GetPaymentMethodSystemName(context, json), CustomValueDisplayLocation.All, false, null));
            // Custom field labels and values are HTML-encoded because they are joined with <br />
            // into CheckoutAttributeDescription.
            var customFields = WixJson.Nodes(json, "customFields")
                .Select(field => HtmlHelper.Encode(WixJson.Str(field, "label") ?? WixJson.Str(field, "name")) + ": " + HtmlHelper.Encode(WixJson.Str(field, "value")))
                .ToList();
            // Every monetary header field except the item subtotals goes through ToPrimaryAsync.
            // OrderDiscount stays 0 because discounts are carried in the subtotal discount fields.
            order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = context.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = billing.Id,
                ShippingAddressId = shipping?.Id,
                PickupInStore = pickupAddress != null,
                PickupAddressId = pickupAddress?.Id,
                CustomerCurrencyCode = currencyCode ?? context.PrimaryCurrency?.CurrencyCode,
                CurrencyRate = currency is { Rate: > 0 } && context.PrimaryCurrency?.Rate > 0 ? currency.Rate / context.PrimaryCurrency.Rate : 1m,
                CustomerTaxDisplayType = pricesIncludeTax ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax,
                VatNumber = CommonHelper.EnsureMaximumLength(WixJson.Str(json, "taxIdNumber"), 400) ?? string.Empty,
                OrderSubtotalInclTax = itemSubtotalInclTax,
                OrderSubtotalExclTax = itemSubtotalExclTax,
                OrderSubTotalDiscountInclTax = await ToPrimaryAsync(context, discount, currencyCode),
                OrderSubTotalDiscountExclTax = await ToPrimaryAsync(context, pricesIncludeTax && itemSubtotalInclTax > 0 ? Math.Round(discount * itemSubtotalExclTax / itemSubtotalInclTax, 2) : discount, currencyCode),
                OrderShippingInclTax = await ToPrimaryAsync(context, requiresShipping ? shippingAmount : 0m, currencyCode),
                OrderShippingExclTax = await ToPrimaryAsync(context, requiresShipping ? shippingAmount : 0m, currencyCode),
                PaymentMethodAdditionalFeeInclTax = await ToPrimaryAsync(context, additionalFees, currencyCode),
                PaymentMethodAdditionalFeeExclTax = await ToPrimaryAsync(context, additionalFeesExclTax, currencyCode),
                TaxRates = string.Join(string.Empty, taxGroups.Select(rate => rate + ";")),
                OrderTax = await ToPrimaryAsync(context, WixJson.MoneyN(json, "priceSummary.tax.amount") ?? WixJson.Money(json, "tax"), currencyCode),
                OrderDiscount = 0m,
                OrderTotal = await ToPrimaryAsync(context, WixJson.Money(json, "priceSummary.total.amount"), currencyCode),
                RewardPointsHistoryEntryId = null,
                RedeemedRewardPointsEntryId = null,
                CheckoutAttributeDescription = string.Join("<br />", customFields),
                CheckoutAttributesXml = string.Empty,
                CustomerLanguageId = CustomerMigrator.GetLanguageId(context, WixJson.Str(json, "buyerLanguage"))
                    ?? context.DefaultLanguage?.Id ?? 0,
                AffiliateId = 0,
                CustomerIp = null,
                PaymentMethodSystemName = GetPaymentMethodSystemName(context, json),
                ShippingMethod = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, "shippingMethod")), 400) ?? string.Empty,
                ShippingRateComputationMethodSystemName = WixMigrationDefaults.ShippingRateComputationMethodSystemName,
                CustomValuesXml = customValues.SerializeToXml(),
                SubscriptionTransactionId = null,
                Deleted = false,
                CreatedOnUtc = WixJson.Date(json, "purchaseDate") ?? WixJson.Date(json, "createdDate") ?? DateTime.UtcNow
            };

            // Statuses are set after the object is built, and a non-shipping order is then forced
            // to ShippingNotRequired whatever SetStatusesAsync chose.
            await SetStatusesAsync(context, order, json, currencyCode);
            if (!requiresShipping)
                order.ShippingStatus = ShippingStatus.ShippingNotRequired;

            // A null or empty number means nop should generate one after insert.
            var customNumber = GetCustomOrderNumber(context, json);
            if (!string.IsNullOrEmpty(customNumber))
            {
                // On a clash with an existing nop order number, a dash and up to the first 8
                // characters of the Wix id are appended. For example, W-1001 with id abcdef123456
                // becomes W-1001-abcdef12.
                if (await _orderService.GetOrderByCustomOrderNumberAsync(customNumber) != null)
                {
                    var wixId = WixJson.Str(json, "id") ?? string.Empty;
                    var suffix = wixId.Length > 8 ? wixId[..8] : wixId;
                    var collision = customNumber + "-" + suffix;
                    await WarnAsync(context, $"Migrated order number {customNumber} already exists for Wix order {sourceKey}; using {collision}",
                        WixEntityType.Order, row.SourceKey, 0);
                    customNumber = collision;
                }
                order.CustomOrderNumber = customNumber;
            }
            else
            {
                order.CustomOrderNumber = string.Empty;
            }

            // The map entry is saved right after insert with no update date and an empty hash.
            // Until the final save at the end succeeds, the next run sees this order as mapped
            // without a hash and takes the rebuild path.
            await _orderService.InsertOrderAsync(order);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Order, row.SourceKey,
                nameof(Order), order.Id, context.Run.Id, true, sourceKey, 0, null, string.Empty, null, null);

            // The generated number is requested only after the insert, so the order passed to the
            // formatter already carries its database Id, and a second update stores the result.
            if (string.IsNullOrEmpty(order.CustomOrderNumber))
            {
                order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
                await _orderService.UpdateOrderAsync(order);
            }

            // The expected total is subtotal plus shipping plus fee minus the subtotal discount.
            // In tax-exclusive mode the order tax is added as well.
            var expected = (pricesIncludeTax ? order.OrderSubtotalInclTax + order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax
                    : order.OrderSubtotalExclTax + order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax + order.OrderTax)
                - order.OrderSubTotalDiscountInclTax;
            // A difference above 0.05 only logs a warning. The imported Wix total is never
            // overwritten.
            if (Math.Abs(expected - order.OrderTotal) > 0.05m)
                await WarnAsync(context,
                    $"Order {sourceKey} totals differ from the imported total by {(order.OrderTotal - expected).ToString("0.00", CultureInfo.InvariantCulture)}."
                    + $" Computed{(pricesIncludeTax ? string.Empty : " net")} total: {expected.ToString("0.00", CultureInfo.InvariantCulture)}; imported total {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)} is kept.",
                    WixEntityType.Order, row.SourceKey, order.Id);
        }

        // This set records only the line keys inserted in this call. The stock adjustment below
        // uses it, so re-runs do not deduct stock again for items that already existed.
        var insertedItems = new HashSet<string>(StringComparer.Ordinal);
        IList<OrderItem> existingItems = existedActive ? await _orderService.GetOrderItemsAsync(order.Id) : new List<OrderItem>();
        foreach (var item in items)
        {
            var itemMap = existedActive ? await _services.MapService.GetAsync(context.StoreId, item.LineKey) : null;
            // A line is skipped when its map entry points at an item still present on this order.
            // A stale map entry leads to the line being inserted again.
            if (itemMap != null && existingItems.Any(existing => existing.Id == itemMap.NopEntityId))
                continue;
            item.Item.OrderId = order.Id;
            await _orderService.InsertOrderItemAsync(item.Item);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.OrderLineItem, item.LineKey,
                "order-item", item.Item.Id, context.Run.Id, true, null, order.Id, null, null, null, null);
            insertedItems.Add(item.LineKey);
        }

        // Notes are written for new orders, or for rebuilt orders that have no notes yet, so
        // repeated runs do not duplicate them.
        var importNotes = settings.ImportOrderNotes && (!existedActive || !(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any());
        if (importNotes)
        {
            // Each note is private to the admin and dated with the order's creation date rather
            // than the import time.
            foreach (var note in BuildNotes(context, json, items, unmappedCurrency))
                await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = order.CreatedOnUtc });
        }

        // Shipments are saved for both new and rebuilt orders.
        await SaveShipmentsAsync(context, order, json);

        if (settings.RecordDiscountUsage)
        {
            // Coupon ids are deduplicated case-insensitively, so one coupon is recorded at most
            // once per order.
            var discountIds = WixJson.Nodes(json, "appliedDiscounts").Select(applied => WixJson.Str(applied, "coupon.id"))
                .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var wixDiscountId in discountIds)
            {
                var discountId = await _services.MapService.GetNopIdAsync(context.StoreId, WixKey.For(WixKey.Coupon, wixDiscountId!));
                // Coupons that were never migrated, or whose nop discount no longer exists, are
                // skipped.
                if (discountId == 0 || await _discountService.GetDiscountByIdAsync(discountId) == null)
                    continue;
                // A single-row page is enough to learn whether usage for this order is already
                // recorded, which keeps usage history free of duplicates across runs.
                var anyHistory = await _discountService.GetAllDiscountUsageHistoryAsync(discountId, orderId: order.Id, pageSize: 1);
                if (anyHistory.TotalCount == 0)
                    await _discountService.InsertDiscountUsageHistoryAsync(new DiscountUsageHistory
                    {
                        DiscountId = discountId,
                        OrderId = order.Id,
                        CreatedOnUtc = order.CreatedOnUtc
                    });
            }
        }

        // Cancelled orders never change stock.
        if (settings.AdjustStockOnOrderImport && order.OrderStatus != OrderStatus.Cancelled)
        {
            // Fulfilled quantities are summed per Wix line id across all fulfillments, with ids
            // compared case-insensitively and missing quantities counted as 0.
            var fulfilledByLine = GetFulfillments(json).SelectMany(fulfillment => WixJson.Nodes(fulfillment, WixProperty.LineItems)).GroupBy(line => WixJson.Str(line, WixProperty.Id) ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Sum(line => WixJson.Int(line, "quantity").GetValueOrDefault()), StringComparer.OrdinalIgnoreCase);
            var fullyFulfilled = string.Equals(WixJson.Str(json, "fulfillmentStatus"), "FULFILLED", StringComparison.OrdinalIgnoreCase);
            // Placeholder products and lines not inserted in this call are left out.
            foreach (var item in items.Where(i => !i.IsPlaceholder && insertedItems.Contains(i.LineKey)))
            {
                var lineId = WixJson.Str(item.Line, "id") ?? string.Empty;
                // For example, a line of 5 with 2 fulfilled deducts 3. A fully fulfilled order
                // deducts nothing.
                var quantity = fullyFulfilled ? 0 : item.Item.Quantity - fulfilledByLine.GetValueOrDefault(lineId) - WixJson.Int(item.Line, "-").GetValueOrDefault();
                if (quantity <= 0) continue;
                await _productService.AdjustInventoryAsync(item.Product, -quantity, item.Item.AttributesXml, $"Imported order #{sourceKey}");
            }
        }
        // This counts, across the run, the orders that needed at least one placeholder product.
        if (items.Any(item => item.IsPlaceholder))
            context.Bag["orders:placeholder"] = (context.Bag.TryGetValue("orders:placeholder", out var placeholders) && placeholders is int count ? count : 0) + 1;
        // context.Bag keeps the earliest order creation date seen in the run.
        if (!context.Bag.TryGetValue("OrdersCreated", out var date) || date is not DateTime earliest || order.CreatedOnUtc < earliest)
            context.Bag["OrdersCreated"] = order.CreatedOnUtc;
        // These extra fields are stored with the map entry as JSON.
        var extra = new JsonObject
        {
            ["_id"] = sourceKey,
            ["title"] = WixJson.Str(json, "buyerInfoSummary"),
            ["fulfillment"] = WixJson.Str(json, "fulfillmentStatus"),
            ["currency"] = currencyCode
        };
        // When the order has a customer note, an empty hash is stored. On the next run the hash
        // check above then sends the order down the rebuild path instead of UpdateOrderAsync.
        var deterministicNotes = !string.IsNullOrEmpty(WixJson.Str(json, "customerNote"));
        // This final save stores the source update date and content hash that ShouldUpdate reads
        // on later runs.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Order, row.SourceKey,
            nameof(Order), order.Id, context.Run.Id, true, sourceKey, 0, updatedDate,
            deterministicNotes ? string.Empty : contentHash, extra.ToJsonString(), null);
        return existedActive ? LoadResult.Updated(order.Id) : LoadResult.Inserted(order.Id);
    }
}

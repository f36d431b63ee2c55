/*
 * Builds the order items and addresses for a migrated Wix order. PrepareItemsAsync walks the
 * order's line items and resolves each to a nopCommerce product: first through a mapped variant,
 * then through the mapped catalog item, and otherwise to a placeholder or a skipped line with a
 * warning. For each line it derives unit, total and discount amounts with and without tax, builds
 * the attribute XML and a display description, converts the weight, and turns every amount into
 * the primary currency. SaveAddressAsync turns a Wix address, or contact details alone, into a new
 * nopCommerce address row. Both depend on the map preloaded by LoadAsync.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Wix ecommerce orders, order items and order notes to nopCommerce.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Converts Wix order line items into nop order items.
    /// </summary>
    /// <param name="context">Migration context</param>
    /// <param name="order">Parent order JSON</param>
    /// <param name="taxesIncluded">Whether taxes are included in line amounts</param>
    /// <param name="currencyCode">Order currency code</param>
    /// <returns>Prepared nop order items</returns>
    protected async Task<IList<PreparedItem>> PrepareItemsAsync(
        MigrationContext context, JsonElement order, bool taxesIncluded, string currencyCode)
    {
        var settings = context.Settings;
        // The order id is read once and reused in every line key below.
        var orderId = WixJson.Str(order, StringTable.Get("", 59502))!;
        var items = new List<PreparedItem>();

        // Lines dropped by the continue below produce no item, so the returned list can be shorter
        // than the order's lines, or empty.
        foreach (var line in WixJson.Nodes(order, StringTable.Get("", 61545)))
        {
            // The line key joins the order id with the line's own id, which is read through the
            // same string-table entry as the order id; lines of different orders therefore never
            // share a key.
            var lineKey = WixKey.ForOrderItem(orderId, WixJson.Str(line, StringTable.Get("", 59502))!);
            // Quantity is at least 1: a missing value becomes 1, and 0 or -2 also become 1. This
            // keeps the per-unit divisions below from dividing by zero.
            var quantity = Math.Max(1, WixJson.Int(line, StringTable.Get("", 60018)) ?? 1);
            var productName = HtmlHelper.SingleLine(
                WixJson.Str(line, StringTable.Get("", 61931))
                ?? WixJson.Str(line, StringTable.Get("", 58346)));

            // Resolve the product - variants are mapped through the catalog item.
            Product? product = null;
            // Stays null unless the variant map row points at an attribute combination; the item's
            // attribute XML is then taken from it.
            ProductAttributeCombination? combination = null;
            var isPlaceholder = false;

            var appId = WixJson.Str(line, StringTable.Get("", 59323));
            var catalogItemId = WixJson.Str(line, StringTable.Get("", 63260));
            // Only lines that have a catalog item id and no app id, or the Wix Stores app id, are
            // looked up in the map; any other line skips this block and goes to the
            // placeholder-or-skip branch.
            if (!string.IsNullOrEmpty(catalogItemId) && (string.IsNullOrEmpty(appId) || string.Equals(appId, WixMigrationDefaults.WixStoresAppId, StringComparison.OrdinalIgnoreCase)))
            {
                // Prefer the mapped variant (with its attribute combination).
                var variantId = WixJson.Str(line, StringTable.Get("", 63122));
                // Without a variant id no variant lookup is made and the catalog-item lookup below
                // is used.
                var variantMap = string.IsNullOrEmpty(variantId)
                    ? null
                    : await _services.MapService.GetAsync(context.StoreId, WixKey.ForVariant(catalogItemId, variantId));
                if (variantMap is not null)
                {
                    // A positive ParentNopEntityId means the map row points at a child record, so
                    // the product comes from the parent; otherwise the row's own NopEntityId is
                    // the product id.
                    product = await _productService.GetProductByIdAsync(variantMap.ParentNopEntityId > 0
                        ? variantMap.ParentNopEntityId
                        : variantMap.NopEntityId);
                    // NopEntityId is treated as a combination id only when the row's NopEntityName
                    // equals this string-table entry.
                    if (variantMap.NopEntityName == StringTable.Get("", 59835))
                        combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(variantMap.NopEntityId);
                }

                // Falls back to the catalog item's product mapping when there was no variant row
                // or its product could not be loaded.
                if (product is null)
                {
                    // A nopCommerce id of zero or less counts as unmapped, and the product stays
                    // null.
                    var productId = await _services.MapService.GetNopIdAsync(context.StoreId, WixKey.For(StringTable.Get("", 60592), catalogItemId));
                    product = productId > 0
                        ? await _productService.GetProductByIdAsync(productId)
                        : null;
                }
            }

            // A soft-deleted product counts as missing, just like an unmapped one.
            if (product is null || product.Deleted)
            {
                // With placeholders disabled the line is reported as a warning against its line
                // key and no item is created for it.
                if (!settings.PlaceholderProductsForDeletedProducts)
                {
                    await WarnAsync(context,
                        $"{StringTable.Get("", 60623)}{productName}{StringTable.Get("", 60997)}{WixJson.Str(order, StringTable.Get("", 60883))}{StringTable.Get("", 63550)}",
                        WixEntityType.OrderLineItem, lineKey);
                    continue;
                }

                // With placeholders enabled the line still becomes an item, pointing at the
                // product GetPlaceholderProductAsync returns, and isPlaceholder marks it.
                product = await GetPlaceholderProductAsync(context, line, currencyCode);
                isPlaceholder = true;
            }

            // Line amounts, converted to the primary currency.
            var lineUnit = WixJson.Money(line, StringTable.Get("", 58331));
            // Takes the first of two amount fields that is present, otherwise 0.
            var discount = WixJson.MoneyN(line, StringTable.Get("", 58688)) ?? WixJson.MoneyN(line, StringTable.Get("", 61244)) ?? 0m;
            // A per-line tax flag overrides the order-level taxesIncluded argument.
            var lineTaxIncluded = WixJson.BoolN(line, StringTable.Get("", 60212)) ?? taxesIncluded;

            // When this field is absent the total is derived: unit 10, quantity 3 and the amount
            // from 431 of 2 give 28 if the line's tax is included, and 30 otherwise.
            var totalBeforeLine = WixJson.MoneyN(line, StringTable.Get("", 63677))
                                  ?? (lineTaxIncluded ? lineUnit * quantity - discount : lineUnit * quantity);
            // When absent, the amount read at 431 is added to the before total: 28 plus 2 gives
            // 30.
            var totalAfterLine = WixJson.MoneyN(line, StringTable.Get("", 60144)) ?? totalBeforeLine + discount;
            // A separate field from the amount at 431; only this value is prorated into the item's
            // discount amounts.
            var lineDiscount = WixJson.Money(line, StringTable.Get("", 60925));

            // Per-unit prices are the line totals split evenly: 30 over quantity 3 gives 10.
            var unitExcl = totalBeforeLine / quantity;
            var unitIncl = totalAfterLine / quantity;
            // Prorate the discount to the excl/incl amounts.
            var discountExcl = lineDiscount == 0 ? 0m : lineTaxIncluded && totalAfterLine != 0 ? lineDiscount * totalBeforeLine / totalAfterLine : lineDiscount;
            var discountIncl = lineDiscount == 0 ? 0m : !lineTaxIncluded && totalBeforeLine != 0 ? lineDiscount * totalAfterLine / totalBeforeLine : lineDiscount;

            // Attributes: combination first, then gift-card details.
            var attributesXml = combination?.AttributesXml ?? string.Empty;
            // The line's description nodes as name and value pairs; they feed the gift-card lookup
            // and are later appended to the description.
            var lines = WixJson.Nodes(line, StringTable.Get("", 59121)).Select(DescribeLine).ToList();

            // FirstOrDefault on a value tuple gives the default tuple when nothing matches, so the
            // result is null and the callers turn that into an empty string.
            string? LineValue(params string[] keys) =>
                lines.FirstOrDefault(pair => keys.Any(key => string.Equals(pair.Name, key, StringComparison.OrdinalIgnoreCase))).Value;

            // A gift-card attribute is added only when the product is a gift card and a line field
            // equals this string-table entry case-insensitively; each of the five values takes the
            // first description pair whose name matches one of its keys.
            if (product.IsGiftCard && string.Equals(WixJson.Str(line, StringTable.Get("", 63637)), StringTable.Get("", 62968), StringComparison.OrdinalIgnoreCase))
            {
                attributesXml = _productAttributeParser.AddGiftCardAttribute(
                    attributesXml,
                    LineValue(StringTable.Get("", 58372), StringTable.Get("", 62804), StringTable.Get("", 62577)) ?? string.Empty,
                    LineValue(StringTable.Get("", 58139), StringTable.Get("", 61565)) ?? string.Empty,
                    LineValue(StringTable.Get("", 62799), StringTable.Get("", 63080), StringTable.Get("", 62201)) ?? string.Empty,
                    LineValue(StringTable.Get("", 59733)) ?? string.Empty,
                    LineValue(StringTable.Get("", 59696)) ?? string.Empty);
            }

            // The formatter runs only when there is attribute XML.
            var description = string.IsNullOrEmpty(attributesXml)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml);

            // The line simple fields and option choices.
            var optionDetails = lines
                .Concat(WixJson.Nodes(line, StringTable.Get("", 59573)).Select(field => (
                    HtmlHelper.SingleLine(WixJson.Str(field, StringTable.Get("", 63527))),
                    HtmlHelper.SingleLine(WixJson.Str(field, StringTable.Get("", 60052))))))
                .Concat(WixJson.Nodes(line, StringTable.Get("", 60078)).SelectMany(group => WixJson.Nodes(group, StringTable.Get("", 60474))
                    .Select(modifier => (
                        HtmlHelper.SingleLine(WixJson.Str(group, StringTable.Get("", 61485)) ?? WixJson.Str(group, StringTable.Get("", 60086))),
                        HtmlHelper.SingleLine(WixJson.Str(modifier, StringTable.Get("", 59456)) ?? WixJson.Str(modifier, StringTable.Get("", 59307)) ?? WixJson.Str(modifier, StringTable.Get("", 60861)))))))
                .Where(pair => !string.IsNullOrEmpty(pair.Item1) || !string.IsNullOrEmpty(pair.Item2))
                .ToList();

            // Each remaining pair is appended in HTML-encoded form, with a separator before every
            // entry except the first and the value after its own separator when present.
            foreach (var (name, value) in optionDetails)
            {
                // The option might already be part of the matched variant description.
                if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(name) &&
                    description.Contains(HtmlHelper.Encode(name) + StringTable.Get("", 62746), StringComparison.OrdinalIgnoreCase))
                    continue;

                description += (string.IsNullOrEmpty(description) ? string.Empty : StringTable.Get("", 62950))
                               + HtmlHelper.Encode(name)
                               + (string.IsNullOrEmpty(value) ? string.Empty : StringTable.Get("", 63103) + HtmlHelper.Encode(value));
            }

            // Weight of the line, converted to the base weight unit.
            decimal? weight = null;
            // Weight is set only when the line has a numeric weight; it is converted with the
            // order's unit, or the site's weight unit if the order has none, and the second result
            // of the conversion is discarded.
            if (WixJson.Dec(line, StringTable.Get("", 58371)) is { } weightStore)
            {
                (weight, _) = await _services.WeightHelper.ToBaseWeightAsync(
                    weightStore,
                    WixJson.Str(order, StringTable.Get("", 61962)) ?? context.Site?.WeightUnit);
            }

            // Every amount goes through ToPrimaryAsync from the order currency. A new
            // OrderItemGuid is made on each call, so preparing the same line twice yields
            // different guids. The cost is copied from the resolved product, which is the
            // placeholder product when isPlaceholder is set. The download and rental fields are
            // reset.
            items.Add(new PreparedItem(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceInclTax = await ToPrimaryAsync(context, unitIncl, currencyCode),
                UnitPriceExclTax = await ToPrimaryAsync(context, unitExcl, currencyCode),
                PriceInclTax = await ToPrimaryAsync(context, totalAfterLine, currencyCode),
                PriceExclTax = await ToPrimaryAsync(context, totalBeforeLine, currencyCode),
                DiscountAmountInclTax = await ToPrimaryAsync(context, discountIncl, currencyCode),
                DiscountAmountExclTax = await ToPrimaryAsync(context, discountExcl, currencyCode),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = description,
                AttributesXml = attributesXml,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = null,
                ItemWeight = weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            }, lineKey, line, product, isPlaceholder, combination));
        }

        return items;
    }

    /// <summary>
    /// Builds (and persists) a nop address from a Wix address + contact.
    /// </summary>
    /// <param name="context">Migration context</param>
    /// <param name="address">Wix address</param>
    /// <param name="contact">Wix contact details</param>
    /// <param name="email">Address email</param>
    /// <param name="customer">Owning customer (supplies fallback name)</param>
    /// <returns>The persisted nop address</returns>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, JsonElement? address, JsonElement? contact, string email, Customer customer)
    {
        // With an address, AddressHelper builds it, using the customer's full name as the fallback
        // name and a warn-once callback for problems. Without one, a bare address is made from the
        // contact fields, falling back to the customer's names through NameHelper.OrDash.
        var nopAddress = address.HasValue
            ? await _services.AddressHelper.BuildAsync(address.Value, contact, email, $"{customer.FirstName} {customer.LastName}",
                (key, message) => WarnOnceAsync(context, key, message))
            : new Address
            {
                FirstName = NameHelper.OrDash((contact.HasValue ? WixJson.Str(contact.Value, StringTable.Get("", 61300)) : null) ?? customer.FirstName),
                LastName = NameHelper.OrDash((contact.HasValue ? WixJson.Str(contact.Value, StringTable.Get("", 62341)) : null) ?? customer.LastName),
                Email = email,
                PhoneNumber = contact.HasValue ? WixJson.Str(contact.Value, StringTable.Get("", 59548)) : null,
                Company = contact.HasValue ? WixJson.Str(contact.Value, StringTable.Get("", 59179)) : null,
                CreatedOnUtc = DateTime.UtcNow
            };

        // Every call inserts a new address row; nothing here reuses an existing address with the
        // same data.
        await _addressService.InsertAddressAsync(nopAddress);
        return nopAddress;
    }
}

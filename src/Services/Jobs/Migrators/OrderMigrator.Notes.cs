/*
 * Builds the plain-text admin notes that record Wix data without a place in the nop order. The
 * notes cover the order header and statuses, internal note, source totals, currency warning, buyer
 * language, payments, refunds, discounts, fees, tax details, per-item quantities and pickup
 * activity, added in that fixed order. LoadOrderAsync stores each string as a private order note
 * dated with the order creation date, and only when notes are enabled and the order has none yet.
 * Amounts are shown in the source currency exactly as Wix reported them, without conversion.
 */
using System.Text;
using System.Text.Json;
using FluentValidation.Results;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// currencyAsIs is the unmapped-currency flag from LoadOrderAsync and only controls the warning
    /// note.
    /// </summary>
    protected IList<string> BuildNotes(
        MigrationContext context,
        JsonElement order,
        IList<PreparedItem> items,
        bool currencyAsIs)
    {
        var currency = WixJson.Str(order, "currency") ?? context.Site?.CurrencyCode;
        var notes = new List<string>();

        // The header holds the Wix id and raw created date. Each key below is appended on its own
        // line.
        var orderBuilder = new StringBuilder(
            $"Wix order {WixJson.Str(order, "id")} ({WixJson.Str(order, "createdDate")})");

        (string Key, string? Value)[] values =
        [
            ("number", WixJson.Str(order, "number")),
            (
                "status",
                WixJson.Str(order, "status") + (string.IsNullOrEmpty(WixJson.Str(order, "substatus")) ? string.Empty : " " + WixJson.Str(order, "substatus"))
            ),
            (
                "paymentStatus",
                WixJson.Str(order, "paymentStatus") is { } ps
                    ? $"payment {ps}"
                    : (WixJson.Str(order, "financialStatus") is { } fs ? $"Wix {fs}" : null)
            ),
            ("fulfillmentStatus", WixJson.Str(order, "fulfillmentStatus")),
            ("channel", string.Join(", ", WixJson.Strings(order, "channelInfo.type").Concat(WixJson.Strings(order, "sources.key")))),
            ("archived", WixJson.Bool(order, "archived") ? "true" : null),
            ("buyerNote", WixJson.Str(order, "buyerNote"))
        ];

        // Pairs with a null, empty or whitespace value are dropped. An order with no status text
        // therefore gets no status line, and archived shows only when true.
        foreach (var (key, value) in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                orderBuilder.Append($"\r\n{key}: {value}");
        }

        // The header note is always the first entry, so the list is never empty.
        notes.Add(orderBuilder.ToString());

        if (!string.IsNullOrWhiteSpace(WixJson.Str(order, "internalNote")))
            notes.Add($"Wix internal note: {WixJson.Str(order, "internalNote")}");

        // Amounts are written with default decimal formatting followed by the currency code, so
        // 12.5 with EUR gives "12.5 EUR".
        string FormatMoney(decimal amount)
            => $"{amount} {currency}";

        notes.Add(
            $"Wix checkout {WixJson.Str(order, "checkoutId")} purchase flow {WixJson.Str(order, "purchaseFlowId")}\r\n" +
            $"Wix source subtotal: {FormatMoney(WixJson.Money(order, "priceSummary.subtotal.amount"))}" +
            $"\r\nWix source total: {FormatMoney(WixJson.Money(order, "priceSummary.total.amount"))}" +
            $"\r\nWix source balance due: {FormatMoney(WixJson.Money(order, "balanceSummary.balanceDue.amount"))}");

        // The warning appears only when the order's currency had no nop mapping and was not the
        // primary currency.
        if (currencyAsIs)
            notes.Add($"WARNING: amounts were copied as {currency} without conversion");

        if (!string.IsNullOrEmpty(WixJson.Str(order, "buyerLanguage")))
            notes.Add($"Wix buyer language {WixJson.Str(order, "buyerLanguage")} at checkout");

        var payments = GetPayments(order);
        if (payments.Any())
        {
            var paymentBuilder = new StringBuilder("Wix payments:");
            foreach (var payment in payments)
            {
                // Manual payments show their name or id. Gateway payments try provider name,
                // account id, external provider and gateway id, and end at a generic label.
                var provider = WixJson.Get(payment, "manualPaymentDetails").HasValue
                    ? $"manual: {WixJson.Str(payment, "manualPaymentDetails.name") ?? WixJson.Str(payment, "manualPaymentDetails.id")}"
                    : WixJson.Str(payment, "paymentGatewayProvider.gatewayInformation.providerName") ?? WixJson.Str(payment, "paymentGatewayProvider.gatewayInformation.gatewayAccountId") ?? WixJson.Str(payment, "paymentGatewayProvider.externalCheckoutPaymentMethodProvider.providerName") ?? WixJson.Str(payment, "paymentGatewayProvider.id") ?? "external payment method";
                paymentBuilder.Append(
                    $"{Environment.NewLine}- {WixJson.Str(payment, "id")} {provider} " +
                    $"{FormatMoney(WixJson.Money(payment, "amount.amount"))} {GetPaymentState(payment)}" +
                    $"{(WixJson.Bool(payment, "regularPaymentDetails.refunded") ? " (refunded)" : string.Empty)}" +
                    $"{(string.IsNullOrEmpty(WixJson.Str(payment, "manualPaymentDetails.plugin")) ? string.Empty : $" manualPluginName={WixJson.Str(payment, "manualPaymentDetails.pluginName")} manualPlugin={WixJson.Str(payment, "manualPaymentDetails.plugin")}")}");
            }

            notes.Add(paymentBuilder.ToString());
        }

        // Each refund becomes its own note. Its amount is the sum of its transactions, statuses
        // are deduplicated and provider names are listed as found.
        foreach (var refund in GetRefunds(order))
        {
            var refundAmount = WixJson.Nodes(refund, "refundTransactions")
                .Sum(transaction => WixJson.Money(transaction, "amount.amount"));
            var refundStatus = string.Join(", ",
                WixJson.Nodes(refund, "refundTransactions").Select(transaction => WixJson.Str(transaction, "status"))
                    .Where(status => !string.IsNullOrEmpty(status)).Distinct());
            var refundProvider = string.Join(", ",
                WixJson.Nodes(refund, "refundTransactions").Select(transaction => WixJson.Str(transaction, "provider.name"))
                    .Where(name => !string.IsNullOrEmpty(name)));
            notes.Add(
                $"Wix refund {WixJson.Str(refund, "id")}: {FormatMoney(refundAmount)}" +
                (string.IsNullOrEmpty(refundStatus) ? string.Empty : $" ({refundStatus})") +
                (string.IsNullOrEmpty(refundProvider) ? string.Empty : $" via {refundProvider}") +
                (WixJson.Bool(refund, "refundStateIsPartial") ? " PARTIAL" : string.Empty) +
                (WixJson.Nodes(refund, "refundTransactions").Any(transaction =>
                    WixJson.Bool(transaction, "additionalTransaction")) ? " {includes manual-payment portion}" : string.Empty) +
                (string.IsNullOrWhiteSpace(WixJson.Str(refund, "reason")) ? string.Empty : $". Reason: {WixJson.Str(refund, "reason")}"));
        }

        // The heading carries the summary discount total, and each discount is described by
        // whichever of coupon, merchant discount or discount rule it carries.
        var discounts = WixJson.Nodes(order, "appliedDiscounts");
        if (discounts.Any())
        {
            var discountBuilder = new StringBuilder(
                $"Wix discounts {FormatMoney(WixJson.Money(order, "priceSummary.discount.amount"))}:");
            foreach (var discount in discounts)
            {
                var description = WixJson.Get(discount, "coupon").HasValue
                    ? $"coupon {WixJson.Str(discount, "coupon.name")} ({WixJson.Str(discount, "coupon.code")}) {FormatMoney(WixJson.Money(discount, "coupon.amount.amount"))}"
                    : WixJson.Get(discount, "merchantDiscount").HasValue
                        ? "merchant discount " + (WixJson.Str(discount, "merchantDiscount.description") ?? WixJson.Str(discount, "merchantDiscount.discountReason")) + " " + FormatMoney(WixJson.Money(discount, "merchantDiscount.amount.amount"))
                        : WixJson.Get(discount, "discountRule").HasValue
                            ? "discount rule " + (WixJson.Str(discount, "discountRule.name.original") ?? WixJson.Str(discount, "discountRule.id")) + " " + FormatMoney(WixJson.Money(discount, "discountRule.amount.amount"))
                            : discount.GetRawText();
                discountBuilder.Append($"{Environment.NewLine}- {WixJson.Str(discount, "discountType")}: {description}");
            }

            notes.Add(discountBuilder.ToString());
        }

        // Fee nodes are kept as raw JSON, one per line.
        var additionalFees = WixJson.Nodes(order, "additionalFees");
        if (additionalFees.Any())
            notes.Add("Wix additional fee nodes: " + string.Join("\r\n",
                additionalFees.Select(f => f.GetRawText())));

        var taxBreakdown = WixJson.Get(order, "taxBreakdown");
        // The tax note is written only when the order has a taxBreakdown, though its contents come
        // from taxSummary, taxInfo and priceSummary.
        if (taxBreakdown.HasValue)
        {
            var taxBuilder = new StringBuilder(
                "Wix tax calculation: " + WixJson.Str(order, "taxSummary.taxCalculationDetails.calculationFlow"));
            if (!string.IsNullOrEmpty(WixJson.Str(order, "taxSummary.taxCalculationDetails.exemptReason")))
                taxBuilder.Append(
                    $" ({WixJson.Str(order, "taxSummary.taxCalculationDetails.exemptReason")})");

            // The precise total tax is preferred, with the summary tax amount as fallback.
            taxBuilder.Append(
                $" {FormatMoney(WixJson.MoneyN(order, "taxSummary.preciseTotalTax") ?? WixJson.Money(order, "priceSummary.tax.amount"))}");

            if (!string.IsNullOrWhiteSpace(WixJson.Str(order, "taxInfo.taxTransactionRecordId")))
                taxBuilder.Append(
                    $" taxTransactionRecordId {WixJson.Str(order, "taxInfo.taxTransactionRecordId")}");

            if (!string.IsNullOrWhiteSpace(WixJson.Str(order, "taxInfo.calculationErrorCodeType")))
                taxBuilder.Append(
                    $" calculationErrorCodeType {WixJson.Str(order, "taxInfo.calculationErrorCodeType")}");

            if (WixJson.Get(order, "taxInfo.lastTaxCalculationDate") is not null)
                taxBuilder.Append(
                    $" (calculated {WixJson.Str(order, "taxInfo.lastTaxCalculationDate")})");

            notes.Add(taxBuilder.ToString());
        }

        // Each item line lists its ordered and returned quantities, a placeholder marker and any
        // Wix catalog id that differs from the nop SKU. For example, "Mug: 2 ordered, 1 returned".
        // Items with nothing to report are omitted.
        var itemQuantityLines = new List<string>();
        foreach (var item in items)
        {
            var itemLines = new List<string>();
            if (WixJson.Int(item.Line, "quantity") > 0)
                itemLines.Add($"{WixJson.Int(item.Line, "quantity")} ordered");

            if (WixJson.Int(item.Line, "returnedQuantity") > 0)
                itemLines.Add($"{WixJson.Int(item.Line, "returnedQuantity")} returned");

            if (item.IsPlaceholder)
                itemLines.Add("type: Hidden wix placeholder");

            var wixSku = HtmlHelper.Code(WixJson.Str(item.Line, "catalogReference.catalogItemId"));
            // The comparison uses the combination SKU when the item has one, otherwise the product
            // SKU, ignoring case. Placeholders are never compared.
            if (!string.IsNullOrEmpty(wixSku) && !item.IsPlaceholder)
                if (!string.Equals(wixSku, item.Combination?.Sku ?? item.Product.Sku, StringComparison.OrdinalIgnoreCase))
                    itemLines.Add($"mapped personal SKU {wixSku}");

            if (itemLines.Any())
                itemQuantityLines.Add(
                    $"{HtmlHelper.SingleLine(WixJson.Str(item.Line, "itemName"))}: {string.Join(", ", itemLines)}");
        }

        if (itemQuantityLines.Any())
            notes.Add("Wix item quantities:\r\n" +
                      string.Join("\r\n", itemQuantityLines));

        // Only pickup activities that carry a non-blank note are recorded.
        foreach (var activity in WixJson
                     .Nodes(order, "pickUpDetails.pickUpAssignmentActivity")
                     .Where(activity => !string.IsNullOrWhiteSpace(WixJson.Str(activity, "note"))))
        {
            notes.Add(
                $"Wix pickup activity {WixJson.Str(activity, "id")}: {WixJson.Str(activity, "note")}");
        }

        return notes;
    }
}

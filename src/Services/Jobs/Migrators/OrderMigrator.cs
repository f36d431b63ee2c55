/*
 * Reads Wix orders for the migration and maps them onto nopCommerce payment and shipping states.
 * BuildSearch turns the migration settings into the order query body. AddChildrenAsync fetches
 * transactions and fulfillments for the fetched orders in id chunks. It then rewrites each order's
 * JSON with those objects under fixed keys, and adds a marker where a transient failure left them
 * missing. The static helpers read payment, line, fulfillment and status fields from an order
 * element, and GetShippingStatus depends on RequiresShipping.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Discounts;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Property names under which AddChildrenAsync stores an order's transactions object and
    /// fulfillments object inside the enriched order JSON.
    /// </summary>
    protected const string TransactionsKey = "zendatra_transactions";
    protected const string FulfillmentsKey = "zendatra_fulfillments";

    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IDiscountService _discountService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly Nop.Services.Shipping.IShipmentService _shipmentService;

    public OrderMigrator(MigrationServices services,
        IAddressService addressService, ICustomerService customerService, ICustomNumberFormatter customNumberFormatter,
        IDiscountService discountService, IOrderService orderService, IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService,
        IProductService productService, IProductTemplateService productTemplateService,
        Nop.Services.Shipping.IShipmentService shipmentService) : base(services)
    {
        _addressService = addressService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _discountService = discountService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTemplateService = productTemplateService;
        _shipmentService = shipmentService;
    }

    /// <summary>
    /// Build the Wix order search body: open statuses (plus cancelled / pending ones when enabled), an optional date range,
    /// archived orders excluded unless enabled, sorted ascending by date.
    /// </summary>
    public static JsonObject BuildSearch(WixMigrationSettings settings)
    {
        // The open status is always requested; cancelled and pending statuses are appended only
        // when their settings are on.
        var statuses = new JsonArray(WixFilterConstants.Open);
        if (settings.ImportCancelledOrders)
            statuses.Add(WixFilterConstants.Canceled);
        if (settings.ImportPendingOrders)
            statuses.Add(WixFilterConstants.Pending);

        var dateFilter = new JsonObject();
        if (settings.OrdersFromDateUtc.HasValue)
            dateFilter[WixFilterFields.FromUpdatedDate] = settings.OrdersFromDateUtc.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        if (settings.OrdersToDateUtc.HasValue)
            dateFilter[WixFilterFields.ToUpdatedDate] = settings.OrdersToDateUtc.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        var filter = new JsonObject { [WixFilterFields.Status] = new JsonObject { [WixFilterOps.In] = statuses } };
        // The date filter is added only when at least one bound is set, so an empty date object is
        // never sent.
        if (dateFilter.Count > 0)
            filter[WixFilterFields.Date] = dateFilter;

        // When archived import is on, no archived filter is sent, so archived and unarchived
        // orders both match.
        if (!settings.ImportArchivedOrders)
            filter[WixFilterFields.Archived] = new JsonObject { [WixFilterOps.Eq] = false };

        return new JsonObject
        {
            [WixFilterFields.Query] = new JsonObject
            {
                [WixFilterFields.Filter] = filter,
                [WixFilterFields.Sort] = new JsonArray { new JsonObject { [WixFilterFields.FieldName] = WixFilterFields.Date, [WixFilterFields.Order] = WixFilterFields.Asc } }
            }
        };
    }

    /// <summary>
    /// Attach the transactions and fulfillments sidecars to each order. Best-effort: transient sidecar outages flag the
    /// affected orders for a later retry instead of failing them.
    /// </summary>
    protected async Task<IList<JsonElement>> AddChildrenAsync(MigrationContext context, IList<JsonElement> orders)
    {
        // Empty or missing ids are dropped and duplicates removed, so each id is requested at most
        // once; with no ids left, the input list is returned as it came.
        var ids = orders.Select(order => WixJson.Str(order, WixOrderFields.Id)).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        if (!ids.Any())
            return orders;

        // Keys ignore case, so a sidecar's order id matches the order's id whatever its letter
        // case.
        var transactions = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var fulfillments = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        // Only a transient failure (5xx / 429) flags an order for the orphan retry; a genuine per-chunk 4xx just skips the chunk
        // (and surfaces as a warning), so a stable order is never re-fetched forever.
        string transactionsError = null, fulfillmentsError = null;
        bool transactionsRetry = false, fulfillmentsRetry = false;
        // Maps an order id to the child part that failed transiently. TryAdd keeps the first
        // entry, so when both calls fail for a chunk, only the transactions part is recorded.
        var childrenMissing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Ids go out in chunks of IdsPerBatchCall, with one call per endpoint per chunk. If that
        // size were 100, 250 ids would give calls of 100, 100 and 50 ids to each endpoint.
        foreach (var chunk in ids.Chunk(WixMigrationDefaults.IdsPerBatchCall))
        {
            var body = new JsonObject { [WixFilterFields.OrderIds] = new JsonArray(chunk.Select(id => (JsonNode)id).ToArray()) };
            try
            {
                foreach (var node in WixJson.Nodes(await _services.Client.PostJsonAsync(context.Settings, WixEndpoints.OrderTransactions.Path, body, context.CancellationToken), WixResultKeys.OrderTransactions))
                {
                    // Results are keyed by their order id, and a later node for the same id
                    // overwrites an earlier one.
                    transactions[WixJson.Str(node, WixOrderFields.OrderId) ?? string.Empty] = node;
                }
            }
            catch (WixApiException x) when (!x.IsAuthenticationError)
            {
                transactionsError = x.Message;
                if (x.IsServerError || x.IsThrottled) // transient (5xx / 429): a later pass may read the attached order
                {
                    transactionsRetry = true;
                    foreach (var id in chunk)
                        childrenMissing.TryAdd(id, OrderChildParts.Transactions);
                }
            }

            try
            {
                // A deep copy of the same body is sent, so this call does not share the node
                // instance given to the transactions call.
                foreach (var node in WixJson.Nodes(await _services.Client.PostJsonAsync(context.Settings, WixEndpoints.OrderFulfillments.Path, body.DeepClone(), context.CancellationToken), WixResultKeys.OrderFulfillments))
                {
                    fulfillments[WixJson.Str(node, WixOrderFields.OrderId) ?? string.Empty] = node;
                }
            }
            catch (WixApiException x) when (!x.IsAuthenticationError)
            {
                fulfillmentsError = x.Message;
                if (x.IsServerError || x.IsThrottled)
                {
                    fulfillmentsRetry = true;
                    foreach (var id in chunk)
                        childrenMissing.TryAdd(id, OrderChildParts.Fulfillments);
                }
            }
        }

        // Warnings are raised once per endpoint after all chunks, not per failing chunk; the retry
        // hint appears only if some failure was transient.
        if (transactionsError != null)
            await WarnAsync(context, "Order transactions could not be read (migrated on the order status fallback): " + transactionsError + ".  " + (transactionsRetry ? "A later orphan pass can still attach them." : string.Empty));
        if (fulfillmentsError != null)
            await WarnAsync(context, "Order fulfillments could not be read (orders created without shipments): " + fulfillmentsError + ".  " + (fulfillmentsRetry ? "A later orphan pass can still attach them." : string.Empty));

        var enriched = new List<JsonElement>();
        foreach (var order in orders)
        {
            // The element is reparsed into a mutable node so keys can be added; an order whose
            // root is not an object passes through unchanged.
            if (JsonNode.Parse(order.GetRawText()) is not JsonObject node)
            {
                enriched.Add(order);
                continue;
            }

            var id = WixJson.Str(order, WixOrderFields.Id) ?? string.Empty;
            if (transactions.TryGetValue(id, out var transactionsNode))
                node[TransactionsKey] = JsonNode.Parse(transactionsNode.GetRawText());
            if (fulfillments.TryGetValue(id, out var fulfillmentsNode))
                node[FulfillmentsKey] = JsonNode.Parse(fulfillmentsNode.GetRawText());
            // Only ids from transiently failed chunks get this marker, telling a later orphan pass
            // which child part could not be read.
            if (childrenMissing.TryGetValue(id, out var missing))
                node[ChildrenErrorKey] = missing;

            // Each order is serialized back to a JsonElement, so the result keeps the input's type
            // and order.
            enriched.Add(JsonSerializer.SerializeToElement(node));
        }

        return enriched;
    }

    protected static IList<JsonElement> GetPayments(JsonElement order) => WixJson.Nodes(order, WixTransactionFields.Payments);

    protected static IList<JsonElement> GetRefunds(JsonElement order) => WixJson.Nodes(order, WixTransactionFields.Refunds);

    protected static IList<JsonElement> GetFulfillments(JsonElement order) => WixJson.Nodes(order, WixTransactionFields.Fulfillments);

    /// <summary>
    /// A payment with refund details is fully refunded if its refundable flag is true, and declined
    /// otherwise. Without refund details its status is upper-cased, and a missing status also
    /// counts as declined.
    /// </summary>
    protected static string GetPaymentState(JsonElement payment)
    {
        if (WixJson.Get(payment, WixPaymentFields.RefundDetails).HasValue)
            return WixJson.Bool(payment, WixPaymentFields.Refundable) ? WixPaymentStates.FullyRefunded : WixPaymentStates.Declined;

        return WixJson.Str(payment, WixPaymentFields.Status)?.ToUpperInvariant() ?? WixPaymentStates.Declined;
    }

    /// <summary>
    /// Gets the gateway transaction id of a Wix payment, or the payment id when it has none
    /// </summary>
    protected static string GetPaymentTransactionId(JsonElement payment)
        => WixJson.Str(payment, WixPaymentFields.TransactionId) ?? WixJson.Str(payment, WixProperty.Id);

    public static PaymentStatus GetPaymentStatus(JsonElement order)
    {
        // The status is upper-cased before matching, so "paid" and "PAID" both give Paid. A
        // pending order is authorized only if one of its payments has the authorized state; any
        // other or missing status gives Pending.
        return WixJson.Str(order, WixOrderFields.Status)?.ToUpperInvariant() switch
        {
            WixOrderStatuses.Paid => PaymentStatus.Paid,
            WixOrderStatuses.PartiallyRefunded => PaymentStatus.PartiallyRefunded,
            WixOrderStatuses.Refunded => PaymentStatus.Refunded,
            WixOrderStatuses.Canceled or WixOrderStatuses.Failed => PaymentStatus.Voided,
            WixOrderStatuses.Pending when GetPayments(order).Any(payment => GetPaymentState(payment) == WixPaymentStates.Authorized) => PaymentStatus.Authorized,
            _ => PaymentStatus.Pending
        };
    }

    /// <summary>
    /// An order needs shipping when it has at least one shippable line that is not a gift card or digital item,
    /// or otherwise when it carries both shipping info and a shipping address.
    /// </summary>
    public static bool RequiresShipping(JsonElement order)
    {
        // The line's type is upper-cased before comparison, and gift card, digital and custom
        // lines are excluded. A line with no type or no shippable flag counts as shippable,
        // because the flag defaults to true.
        if (WixJson.Nodes(order, WixOrderFields.Lines).Any(line =>
                WixJson.Str(line, WixLineFields.ItemType)?.ToUpperInvariant() is not (WixLineTypes.GiftCard or WixLineTypes.Digital or WixLineTypes.Custom)
                && WixJson.Bool(line, WixPhysicalPropertiesFields.Shippable, true)))
        {
            return true;
        }

        // With no shippable line, shipping is still needed if both shipping info and a shipping
        // address exist. For example, an order with only a digital line and no shipping address
        // returns false.
        return WixJson.Get(order, WixOrderFields.ShippingInfo).HasValue && WixJson.Get(order, WixOrderFields.ShippingAddress).HasValue;
    }

    public static ShippingStatus GetShippingStatus(JsonElement order)
    {
        // Orders that need no shipping skip the fulfillment status entirely, even if one is
        // present.
        if (!RequiresShipping(order))
            return ShippingStatus.ShippingNotRequired;

        // The fulfillment status is upper-cased before matching, and an unknown or missing value
        // gives NotYetShipped.
        return WixJson.Str(order, WixOrderFields.FulfillmentStatus)?.ToUpperInvariant() switch
        {
            WixOrderStatuses.Fulfilled => ShippingStatus.Shipped,
            WixOrderStatuses.PartiallyFulfilled => ShippingStatus.PartiallyShipped,
            _ => ShippingStatus.NotYetShipped
        };
    }
}

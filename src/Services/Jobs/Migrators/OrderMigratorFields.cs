namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

#region Order search

/// <summary>
/// Order statuses that the Wix order search filters on
/// </summary>
public static class WixFilterConstants
{
    /// <summary>An open (approved) order</summary>
    public const string Open = "APPROVED";

    /// <summary>A cancelled order</summary>
    public const string Canceled = "CANCELED";

    /// <summary>A pending order</summary>
    public const string Pending = "PENDING";
}

/// <summary>
/// Field names of the Wix order search body
/// </summary>
public static class WixFilterFields
{
    /// <summary>The query of a search</summary>
    public const string Query = "query";

    /// <summary>The filter of a query</summary>
    public const string Filter = "filter";

    /// <summary>The sort of a query</summary>
    public const string Sort = "sort";

    /// <summary>The field a sort orders by</summary>
    public const string FieldName = "fieldName";

    /// <summary>The direction of a sort</summary>
    public const string Order = "order";

    /// <summary>Ascending sort direction</summary>
    public const string Asc = "ASC";

    /// <summary>The order status</summary>
    public const string Status = "status";

    /// <summary>The order date that the date range filters and the sort orders by</summary>
    public const string Date = "updatedDate";

    /// <summary>Whether the order is archived</summary>
    public const string Archived = "archived";

    /// <summary>Start of the date range (inclusive)</summary>
    public const string FromUpdatedDate = "$gte";

    /// <summary>End of the date range (inclusive)</summary>
    public const string ToUpdatedDate = "$lte";

    /// <summary>The order ids of a transactions or fulfillments request</summary>
    public const string OrderIds = "orderIds";
}

/// <summary>
/// Operators of the Wix order search filter
/// </summary>
public static class WixFilterOps
{
    /// <summary>The value is one of a list</summary>
    public const string In = "$in";

    /// <summary>The value equals</summary>
    public const string Eq = "$eq";
}

/// <summary>
/// Result arrays of the order transactions and fulfillments requests
/// </summary>
public static class WixResultKeys
{
    /// <summary>The transactions of each requested order</summary>
    public const string OrderTransactions = "orderTransactions";

    /// <summary>The fulfillments of each requested order</summary>
    public const string OrderFulfillments = "ordersWithFulfillments";
}

/// <summary>
/// The order parts whose read failed, as flagged on an order
/// </summary>
public static class OrderChildParts
{
    /// <summary>The order's transactions</summary>
    public const string Transactions = "transactions";

    /// <summary>The order's fulfillments</summary>
    public const string Fulfillments = "fulfillments";
}

#endregion

#region Order fields

/// <summary>
/// Field names of a Wix order
/// </summary>
public static class WixOrderFields
{
    /// <summary>The order id</summary>
    public const string Id = "id";

    /// <summary>The order id of a transactions or fulfillments entry</summary>
    public const string OrderId = "orderId";

    /// <summary>The payment status of the order</summary>
    public const string Status = "paymentStatus";

    /// <summary>The order lines</summary>
    public const string Lines = "lineItems";

    /// <summary>The shipping info</summary>
    public const string ShippingInfo = "shippingInfo";

    /// <summary>The shipping address</summary>
    public const string ShippingAddress = "shippingAddress";

    /// <summary>The fulfillment status</summary>
    public const string FulfillmentStatus = "fulfillmentStatus";
}

/// <summary>
/// Paths of the transactions and fulfillments attached to an order (under the sidecar nodes of the order migrator)
/// </summary>
public static class WixTransactionFields
{
    /// <summary>The order's payments</summary>
    public const string Payments = "zendatra_transactions.payments";

    /// <summary>The order's refunds</summary>
    public const string Refunds = "zendatra_transactions.refunds";

    /// <summary>The order's fulfillments</summary>
    public const string Fulfillments = "zendatra_fulfillments.fulfillments";
}

/// <summary>
/// Field names of a Wix payment
/// </summary>
public static class WixPaymentFields
{
    /// <summary>The refund details</summary>
    public const string RefundDetails = "refundDetails";

    /// <summary>Whether the payment can be refunded</summary>
    public const string Refundable = "refundable";

    /// <summary>The payment status</summary>
    public const string Status = "regularPaymentDetails.status";

    /// <summary>The gateway transaction id</summary>
    public const string TransactionId = "regularPaymentDetails.gatewayTransactionId";
}

/// <summary>
/// Wix payment states
/// </summary>
public static class WixPaymentStates
{
    /// <summary>Authorized, not captured</summary>
    public const string Authorized = "AUTHORIZED";

    /// <summary>Declined</summary>
    public const string Declined = "DECLINED";

    /// <summary>Refunded in full</summary>
    public const string FullyRefunded = "REFUNDED";
}

/// <summary>
/// Wix order, payment and fulfillment statuses
/// </summary>
public static class WixOrderStatuses
{
    /// <summary>Paid</summary>
    public const string Paid = "PAID";

    /// <summary>Partially refunded</summary>
    public const string PartiallyRefunded = "PARTIALLY_REFUNDED";

    /// <summary>Refunded in full</summary>
    public const string Refunded = "FULLY_REFUNDED";

    /// <summary>Cancelled</summary>
    public const string Canceled = "CANCELED";

    /// <summary>Declined</summary>
    public const string Failed = "DECLINED";

    /// <summary>Pending</summary>
    public const string Pending = "PENDING";

    /// <summary>Closed</summary>
    public const string Closed = "CLOSED";

    /// <summary>Fulfilled</summary>
    public const string Fulfilled = "FULFILLED";

    /// <summary>Partially fulfilled</summary>
    public const string PartiallyFulfilled = "PARTIALLY_FULFILLED";
}

/// <summary>
/// Field names of a Wix order line
/// </summary>
public static class WixLineFields
{
    /// <summary>The item type</summary>
    public const string ItemType = "itemType.preset";
}

/// <summary>
/// Wix order line item types
/// </summary>
public static class WixLineTypes
{
    /// <summary>A gift card</summary>
    public const string GiftCard = "GIFT_CARD";

    /// <summary>A digital item</summary>
    public const string Digital = "DIGITAL";

    /// <summary>A custom item</summary>
    public const string Custom = "CUSTOM";
}

/// <summary>
/// Field names of the physical properties of a Wix order line
/// </summary>
public static class WixPhysicalPropertiesFields
{
    /// <summary>Whether the line is shipped</summary>
    public const string Shippable = "physicalProperties.shippable";
}

/// <summary>
/// Field names of Wix orders, fulfillments, payments and activities, and of the location map data
/// </summary>
public static class WixProperty
{
    /// <summary>The id</summary>
    public const string Id = "id";

    /// <summary>The lines of a fulfillment</summary>
    public const string LineItems = "lineItems";

    /// <summary>The quantity</summary>
    public const string Quantity = "quantity";

    /// <summary>The status of a fulfillment</summary>
    public const string Status = "status";

    /// <summary>The tracking number of a fulfillment</summary>
    public const string TrackingNumber = "trackingInfo.trackingNumber";

    /// <summary>The tracking link of a fulfillment</summary>
    public const string TrackingUrl = "trackingInfo.trackingLink";

    /// <summary>The date of a fulfillment or activity</summary>
    public const string ShipDate = "createdDate";

    /// <summary>Whether a fulfillment is completed</summary>
    public const string Delivered = "completed";

    /// <summary>The fulfillment status</summary>
    public const string FulfillmentStatus = "fulfillmentStatus";

    /// <summary>The date the order was archived</summary>
    public const string ArchivedOn = "archivedDate";

    /// <summary>The order activities</summary>
    public const string Activities = "activities";

    /// <summary>The type of an activity</summary>
    public const string Type = "type";

    /// <summary>The date the order was last updated</summary>
    public const string LastUpdated = "updatedDate";

    /// <summary>The shipping info</summary>
    public const string ShippingInfo = "shippingInfo";

    /// <summary>The refunded amount of the order</summary>
    public const string RefundedAmount = "balanceSummary.refunded";

    /// <summary>The payment a payment belongs to</summary>
    public const string ParentPaymentId = "parentPaymentId";

    /// <summary>The creation date</summary>
    public const string CreateDate = "createdDate";

    /// <summary>The date the order was paid</summary>
    public const string PaidDate = "paidDate";

    /// <summary>The last four digits of a payment card</summary>
    public const string CardLastFourDigits = "cardDetails.lastFourDigits";

    /// <summary>The card type of a payment</summary>
    public const string CardType = "cardDetails.cardType.displayValue";

    /// <summary>Whether a location offers pickup</summary>
    public const string PickupEnabled = "pickupEnabled";
}

#endregion

// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Shipping;

public class Shipment : BaseEntity
{
    public int OrderId { get; set; }

    public string TrackingNumber { get; set; }

    public decimal? TotalWeight { get; set; }

    public DateTime? ShippedDateUtc { get; set; }

    public DateTime? DeliveryDateUtc { get; set; }

    public string AdminComment { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class ShipmentItem : BaseEntity
{
    public int ShipmentId { get; set; }

    public int OrderItemId { get; set; }

    public int Quantity { get; set; }

    public int WarehouseId { get; set; }
}

public class Warehouse : BaseEntity
{
    public string Name { get; set; }

    public string AdminComment { get; set; }

    public int AddressId { get; set; }
}

/// <summary>
/// nopCommerce numbers these 10, 20, 25, 30, 35 (ReadyForPickup) and 40, so stored status values do
/// not match between the two.
/// </summary>
public enum ShippingStatus
{
    ShippingNotRequired = 0,
    NotYetShipped = 10,
    PartiallyShipped = 20,
    Shipped = 30,
    Delivered = 40
}

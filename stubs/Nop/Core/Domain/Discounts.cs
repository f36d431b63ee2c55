// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Discounts;

public class Discount : BaseEntity
{
    public string Name { get; set; }

    public string AdminComment { get; set; }

    public bool RequiresCouponCode { get; set; }

    public string CouponCode { get; set; }

    public DateTime? StartDateUtc { get; set; }

    public DateTime? EndDateUtc { get; set; }

    public bool IsActive { get; set; }

    public bool IsCumulative { get; set; }

    public int? VendorId { get; set; }

    public bool AppliedToSubCategories { get; set; }

    public int? MaximumDiscountedQuantity { get; set; }

    public decimal? MaximumDiscountAmount { get; set; }

    public int DiscountLimitationId { get; set; }

    public DiscountLimitationType DiscountLimitation
    {
        get => (DiscountLimitationType)DiscountLimitationId;
        set => DiscountLimitationId = (int)value;
    }

    public int LimitationTimes { get; set; }

    public int DiscountTypeId { get; set; }

    public DiscountType DiscountType
    {
        get => (DiscountType)DiscountTypeId;
        set => DiscountTypeId = (int)value;
    }

    public bool UsePercentage { get; set; }

    public decimal DiscountPercentage { get; set; }

    public decimal DiscountAmount { get; set; }
}

/// <summary>
/// Unlike here, nopCommerce numbers these AssignedToSkus 2, AssignedToCategories 5,
/// AssignedToShipping 10 and AssignedToOrderSubTotal 20.
/// </summary>
public enum DiscountType
{
    AssignedToOrderSubTotal = 0,
    AssignedToSkus = 10,
    AssignedToCategories = 20,
    AssignedToShipping = 30
}

/// <summary>
/// Unlike here, nopCommerce numbers NTimesOnly 15 and NTimesPerCustomer 25, and only Unlimited at 0
/// agrees.
/// </summary>
public enum DiscountLimitationType
{
    Unlimited = 0,
    NTimesOnly = 10,
    NTimesPerCustomer = 20
}

public class DiscountUsageHistory : BaseEntity
{
    public int DiscountId { get; set; }

    public int OrderId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class DiscountProductMapping : BaseEntity
{
    public int DiscountId { get; set; }

    public int EntityId { get; set; }
}

public class DiscountCategoryMapping : BaseEntity
{
    public int DiscountId { get; set; }

    public int EntityId { get; set; }
}

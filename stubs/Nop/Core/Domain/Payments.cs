// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 0,
    Authorized = 10,
    Paid = 20,
    PartiallyRefunded = 30,
    Refunded = 40,
    Voided = 50
}

// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Tax;

public class TaxCategory : BaseEntity
{
    public string Name { get; set; }
}

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

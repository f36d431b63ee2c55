// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Vendors;

public class Vendor : BaseEntity, ISlugSupported
{
    public string Name { get; set; }

    public string Email { get; set; }

    public string Description { get; set; }

    public string AdminComment { get; set; }

    public bool Active { get; set; }

    public bool Deleted { get; set; }

    public string MetaTitle { get; set; }

    public int PageSize { get; set; }

    public bool AllowCustomersToSelectPageSize { get; set; }

    public string PageSizeOptions { get; set; }
}

public class VendorSettings : ISettings
{
    public string DefaultVendorPageSizeOptions { get; set; }
}

// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Common;

public class Address : BaseEntity
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string Company { get; set; }

    public int? CountryId { get; set; }

    public int? StateProvinceId { get; set; }

    public string County { get; set; }

    public string City { get; set; }

    public string Address1 { get; set; }

    public string Address2 { get; set; }

    public string ZipPostalCode { get; set; }

    public string PhoneNumber { get; set; }

    public string FaxNumber { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>
/// nopCommerce's row also carries a store id, which this one lacks.
/// </summary>
public class GenericAttribute : BaseEntity
{
    public string Key { get; set; }

    public string KeyGroup { get; set; }

    public int EntityId { get; set; }

    public string Value { get; set; }
}

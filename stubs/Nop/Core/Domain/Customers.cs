// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }

    public string Username { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Phone { get; set; }

    public string Company { get; set; }

    public DateTime? DateOfBirth { get; set; }

    public int? LanguageId { get; set; }

    public string AdminComment { get; set; }

    public bool Active { get; set; }

    public bool Deleted { get; set; }

    public bool IsSystemAccount { get; set; }

    public bool MustChangePassword { get; set; }

    public int RegisteredInStoreId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime LastActivityDateUtc { get; set; }

    public DateTime? LastLoginDateUtc { get; set; }

    public int? BillingAddressId { get; set; }

    public int? ShippingAddressId { get; set; }
}

public class CustomerRole : BaseEntity
{
    public string Name { get; set; }

    public string SystemName { get; set; }

    public bool Active { get; set; }

    public bool IsSystemRole { get; set; }
}

public class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }

    public int CustomerRoleId { get; set; }
}

public class CustomerAddressMapping : BaseEntity
{
    public int CustomerId { get; set; }

    public int AddressId { get; set; }
}

public class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }

    public string Password { get; set; }

    public string PasswordSalt { get; set; }

    public int PasswordFormatId { get; set; }

    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>
/// Encrypted is 10 and Hashed is 20 here, while nopCommerce numbers Hashed 1 and Encrypted 2. Only
/// Clear at 0 agrees with the host.
/// </summary>
public enum PasswordFormat
{
    Clear = 0,
    Encrypted = 10,
    Hashed = 20
}

public class CustomerSettings : ISettings
{
    public int DefaultPasswordFormatId { get; set; }

    public PasswordFormat DefaultPasswordFormat
    {
        get => (PasswordFormat)DefaultPasswordFormatId;
        set => DefaultPasswordFormatId = (int)value;
    }

    public string HashedPasswordFormat { get; set; }

    public bool UsernamesEnabled { get; set; }
}

public static class NopCustomerDefaults
{
    public const string RegisteredRoleName = "Registered";

    public const string GuestsRoleName = "Guests";

    public const string PasswordRecoveryTokenAttribute = "PasswordRecoveryToken";

    public const string PasswordRecoveryTokenDateGeneratedAttribute = "PasswordRecoveryTokenDateGenerated";
}

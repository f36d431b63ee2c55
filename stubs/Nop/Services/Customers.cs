// Stand-in for nopCommerce (the host): the customer service of Nop.Services.Customers (customers, roles,
// passwords and addresses).

namespace Nop.Services.Customers
{
    public static class NopCustomerServicesDefaults
    {
        /// <summary>Size of the salt key of a hashed password.</summary>
        public const int PasswordSaltKeySize = 5;
    }

    public interface ICustomerService
    {
        #region Customers

        /// <summary>Gets a customer by id; null for 0 or a missing customer.</summary>
        Task<Customer> GetCustomerByIdAsync(int customerId);

        /// <summary>Gets the first customer (deleted or not) with the email, compared without case; null when there is none.</summary>
        Task<Customer> GetCustomerByEmailAsync(string email);

        /// <summary>Gets the customers that are not deleted, newest first; those whose email contains the text when it is set.</summary>
        Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageIndex = 0, int pageSize = int.MaxValue);

        Task InsertCustomerAsync(Customer customer);

        /// <summary>Inserts an active customer with a new GUID in the Guests role.</summary>
        Task<Customer> InsertGuestCustomerAsync();

        Task UpdateCustomerAsync(Customer customer);

        /// <summary>Marks a customer deleted.</summary>
        Task DeleteCustomerAsync(Customer customer);

        #endregion

        #region Roles

        /// <summary>Whether the customer is in the Registered role.</summary>
        Task<bool> IsRegisteredAsync(Customer customer);

        /// <summary>Whether the customer is mapped to the (active) role with the system name.</summary>
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);

        /// <summary>Gets a role by system name, compared without case; null when there is none.</summary>
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);

        Task InsertCustomerRoleAsync(CustomerRole customerRole);

        Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);

        /// <summary>Removes the customer from the role.</summary>
        Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);

        #endregion

        #region Passwords

        Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);

        /// <summary>Gets the newest password of a customer; null when there is none.</summary>
        Task<CustomerPassword> GetCurrentPasswordAsync(int customerId);

        #endregion

        #region Addresses

        /// <summary>Gets the addresses mapped to a customer.</summary>
        Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);

        /// <summary>Maps an (inserted) address to a customer.</summary>
        Task InsertCustomerAddressAsync(Customer customer, Address address);

        /// <summary>Removes the mapping of an address to a customer and clears it as the customer's billing or shipping address.</summary>
        Task RemoveCustomerAddressAsync(Customer customer, Address address);

        #endregion
    }

    public class CustomerService : ICustomerService
    {
        protected readonly IRepository<Customer> _customerRepository;
        protected readonly IRepository<CustomerRole> _customerRoleRepository;
        protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
        protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
        protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
        protected readonly IRepository<Address> _addressRepository;

        public CustomerService(IRepository<Customer> customerRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
            IRepository<CustomerPassword> customerPasswordRepository,
            IRepository<CustomerAddressMapping> customerAddressMappingRepository,
            IRepository<Address> addressRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
            _customerPasswordRepository = customerPasswordRepository;
            _customerAddressMappingRepository = customerAddressMappingRepository;
            _addressRepository = addressRepository;
        }

        #region Customers

        public virtual Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            var lowered = email.Trim().ToLowerInvariant();
            return await _customerRepository.Table
                .Where(customer => customer.Email.ToLower() == lowered)
                .OrderBy(customer => customer.Id)
                .FirstOrDefaultAsync();
        }

        public virtual Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _customerRepository.Table.Where(customer => !customer.Deleted);
            if (!string.IsNullOrWhiteSpace(email))
            {
                var text = email.Trim();
                query = query.Where(customer => customer.Email.Contains(text));
            }

            return query.OrderByDescending(customer => customer.CreatedOnUtc).ThenByDescending(customer => customer.Id)
                .ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);

        public virtual async Task<Customer> InsertGuestCustomerAsync()
        {
            var now = DateTime.UtcNow;
            var customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Active = true,
                CreatedOnUtc = now,
                LastActivityDateUtc = now
            };
            await _customerRepository.InsertAsync(customer);

            //the Guests role is a system role; it is created when the database has none yet
            var guests = await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
            // A missing Guests role is created here as an active system role. nopCommerce instead
            // throws a NopException when the Guests role cannot be loaded.
            if (guests == null)
            {
                guests = new CustomerRole
                {
                    Name = NopCustomerDefaults.GuestsRoleName,
                    SystemName = NopCustomerDefaults.GuestsRoleName,
                    Active = true,
                    IsSystemRole = true
                };
                await InsertCustomerRoleAsync(guests);
            }

            await AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guests.Id });

            return customer;
        }

        public virtual Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

        public virtual async Task DeleteCustomerAsync(Customer customer)
        {
            ArgumentNullException.ThrowIfNull(customer);

            // This stub only sets the flag and saves. nopCommerce also refuses to delete a system
            // account, and when its customer settings ask for it, it adds a suffix to the deleted
            // customer's email and username.
            customer.Deleted = true;
            await _customerRepository.UpdateAsync(customer);
        }

        #endregion

        #region Roles

        public virtual Task<bool> IsRegisteredAsync(Customer customer) =>
            IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);

        public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
        {
            ArgumentNullException.ThrowIfNull(customer);

            // An empty or null role name gives false in this stub, where nopCommerce throws an
            // ArgumentNullException.
            if (string.IsNullOrEmpty(customerRoleSystemName))
                return false;

            var roleIds = await _customerCustomerRoleMappingRepository.Table
                .Where(mapping => mapping.CustomerId == customer.Id)
                .Select(mapping => mapping.CustomerRoleId)
                .ToListAsync();
            if (roleIds.Count == 0)
                return false;

            var systemName = customerRoleSystemName.ToLowerInvariant();
            return await _customerRoleRepository.Table.AnyAsync(role => roleIds.Contains(role.Id)
                && role.SystemName.ToLower() == systemName
                && (!onlyActiveCustomerRoles || role.Active));
        }

        public virtual async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            var lowered = systemName.ToLowerInvariant();
            return await _customerRoleRepository.Table
                .Where(role => role.SystemName.ToLower() == lowered)
                .OrderBy(role => role.Id)
                .FirstOrDefaultAsync();
        }

        public virtual Task InsertCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.InsertAsync(customerRole);

        public virtual Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) =>
            _customerCustomerRoleMappingRepository.InsertAsync(roleMapping);

        public virtual async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(role);

            await _customerCustomerRoleMappingRepository.DeleteAsync(mapping =>
                mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);
        }

        #endregion

        #region Passwords

        public virtual Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) =>
            _customerPasswordRepository.InsertAsync(customerPassword);

        public virtual async Task<CustomerPassword> GetCurrentPasswordAsync(int customerId)
        {
            if (customerId == 0)
                return null;

            return await _customerPasswordRepository.Table
                .Where(password => password.CustomerId == customerId)
                .OrderByDescending(password => password.CreatedOnUtc)
                .ThenByDescending(password => password.Id)
                .FirstOrDefaultAsync();
        }

        #endregion

        #region Addresses

        public virtual async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
        {
            var addressIds = await _customerAddressMappingRepository.Table
                .Where(mapping => mapping.CustomerId == customerId)
                .Select(mapping => mapping.AddressId)
                .ToListAsync();
            if (addressIds.Count == 0)
                return new List<Address>();

            return await _addressRepository.Table
                .Where(address => addressIds.Contains(address.Id))
                .OrderBy(address => address.Id)
                .ToListAsync();
        }

        public virtual async Task InsertCustomerAddressAsync(Customer customer, Address address)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(address);

            if (await _customerAddressMappingRepository.Table.AnyAsync(mapping =>
                    mapping.CustomerId == customer.Id && mapping.AddressId == address.Id))
                return;

            await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping
            {
                CustomerId = customer.Id,
                AddressId = address.Id
            });
        }

        public virtual async Task RemoveCustomerAddressAsync(Customer customer, Address address)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(address);

            await _customerAddressMappingRepository.DeleteAsync(mapping =>
                mapping.CustomerId == customer.Id && mapping.AddressId == address.Id);

            var changed = false;
            if (customer.BillingAddressId == address.Id)
            {
                customer.BillingAddressId = null;
                changed = true;
            }

            if (customer.ShippingAddressId == address.Id)
            {
                customer.ShippingAddressId = null;
                changed = true;
            }

            if (changed)
                await _customerRepository.UpdateAsync(customer);
        }

        #endregion
    }
}

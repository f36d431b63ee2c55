// Stand-in for nopCommerce (the host): the address and generic attribute services of Nop.Services.Common.
using System.ComponentModel;
using System.Globalization;

namespace Nop.Services.Common
{
    #region Addresses

    public interface IAddressService
    {
        /// <summary>Gets an address by id; null for 0 or a missing address.</summary>
        Task<Address> GetAddressByIdAsync(int addressId);

        Task InsertAddressAsync(Address address);

        Task UpdateAddressAsync(Address address);

        /// <summary>Deletes an address and its customer mappings.</summary>
        Task DeleteAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        protected readonly IRepository<Address> _addressRepository;
        protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;

        public AddressService(IRepository<Address> addressRepository,
            IRepository<CustomerAddressMapping> customerAddressMappingRepository)
        {
            _addressRepository = addressRepository;
            _customerAddressMappingRepository = customerAddressMappingRepository;
        }

        public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        /// <summary>
        /// This stub only fills in a missing creation date, while nopCommerce's insert also turns a
        /// country or state id of 0 into null before saving.
        /// </summary>
        public virtual async Task InsertAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);

            if (address.CreatedOnUtc == default)
                address.CreatedOnUtc = DateTime.UtcNow;

            await _addressRepository.InsertAsync(address);
        }

        public virtual Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);

        public virtual async Task DeleteAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);

            await _customerAddressMappingRepository.DeleteAsync(mapping => mapping.AddressId == address.Id);
            await _addressRepository.DeleteAsync(address);
        }
    }

    #endregion

    #region Generic attributes

    public interface IGenericAttributeService
    {
        /// <summary>Gets the value of an attribute of an entity, converted to the type; the default when there is none.</summary>
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key);

        /// <summary>Saves the value of an attribute of an entity; a null or empty value removes the attribute.</summary>
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        /// <summary>
        /// The stub takes no store id, so an attribute is matched by entity id, key group and key
        /// alone; nopCommerce's service also takes a store id (default 0) and matches it.
        /// </summary>
        public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var attribute = await FindAsync(entity, key);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return default;

            return (TPropType)FromText(attribute.Value, typeof(TPropType));
        }

        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentException.ThrowIfNullOrEmpty(key);

            var text = ToText(value);
            var attribute = await FindAsync(entity, key);

            // A value that is only white space is stored here, while nopCommerce treats it like an
            // empty value and deletes the attribute.
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await _genericAttributeRepository.DeleteAsync(attribute);
                return;
            }

            if (attribute != null)
            {
                attribute.Value = text;
                await _genericAttributeRepository.UpdateAsync(attribute);
                return;
            }

            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = text
            });
        }

        protected virtual Task<GenericAttribute> FindAsync(BaseEntity entity, string key)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table
                .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup && attribute.Key == key)
                .OrderBy(attribute => attribute.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>Text of a value, culture-invariant; dates round-trip with their kind.</summary>
        protected static string ToText(object value) => value switch
        {
            null => null,
            string text => text,
            DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        protected static object FromText(string text, Type type)
        {
            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (targetType == typeof(string))
                return text;
            if (targetType == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            return TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(text);
        }
    }

    #endregion
}

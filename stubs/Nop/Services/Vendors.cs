// Stand-in for nopCommerce (the host): the vendor service of Nop.Services.Vendors.

namespace Nop.Services.Vendors
{
    public interface IVendorService
    {
        /// <summary>Gets a vendor by id; null for 0 or a missing vendor.</summary>
        Task<Vendor> GetVendorByIdAsync(int vendorId);

        /// <summary>Gets the vendors that are not deleted, by name; inactive ones only with showHidden; filtered by name and email when set.</summary>
        Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", string email = "", int pageIndex = 0, int pageSize = int.MaxValue,
            bool showHidden = false);

        Task InsertVendorAsync(Vendor vendor);

        Task UpdateVendorAsync(Vendor vendor);

        /// <summary>Marks a vendor deleted.</summary>
        Task DeleteVendorAsync(Vendor vendor);
    }

    public class VendorService : IVendorService
    {
        protected readonly IRepository<Vendor> _vendorRepository;

        public VendorService(IRepository<Vendor> vendorRepository)
        {
            _vendorRepository = vendorRepository;
        }

        public virtual Task<Vendor> GetVendorByIdAsync(int vendorId) => _vendorRepository.GetByIdAsync(vendorId);

        public virtual Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", string email = "", int pageIndex = 0,
            int pageSize = int.MaxValue, bool showHidden = false)
        {
            var query = _vendorRepository.Table.Where(vendor => !vendor.Deleted);
            if (!showHidden)
                query = query.Where(vendor => vendor.Active);
            if (!string.IsNullOrWhiteSpace(name))
                query = query.Where(vendor => vendor.Name.Contains(name));
            if (!string.IsNullOrWhiteSpace(email))
                query = query.Where(vendor => vendor.Email.Contains(email));

            return query.OrderBy(vendor => vendor.Name).ThenBy(vendor => vendor.Id).ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual Task InsertVendorAsync(Vendor vendor) => _vendorRepository.InsertAsync(vendor);

        public virtual Task UpdateVendorAsync(Vendor vendor) => _vendorRepository.UpdateAsync(vendor);

        public virtual async Task DeleteVendorAsync(Vendor vendor)
        {
            ArgumentNullException.ThrowIfNull(vendor);

            vendor.Deleted = true;
            await _vendorRepository.UpdateAsync(vendor);
        }
    }
}

// Stand-in for nopCommerce (the host): the tax category service of Nop.Services.Tax.

namespace Nop.Services.Tax
{
    public interface ITaxCategoryService
    {
        /// <summary>Gets all tax categories.</summary>
        Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
    }

    public class TaxCategoryService : ITaxCategoryService
    {
        protected readonly IRepository<TaxCategory> _taxCategoryRepository;

        public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
        {
            _taxCategoryRepository = taxCategoryRepository;
        }

        public virtual async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
            await _taxCategoryRepository.Table.OrderBy(taxCategory => taxCategory.Id).ToListAsync();
    }
}

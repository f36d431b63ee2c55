// Stand-in for nopCommerce (the host): the discount service of Nop.Services.Discounts.

namespace Nop.Services.Discounts
{
    public interface IDiscountService
    {
        /// <summary>Gets a discount by id; null for 0 or a missing discount.</summary>
        Task<Discount> GetDiscountByIdAsync(int discountId);

        Task InsertDiscountAsync(Discount discount);

        Task UpdateDiscountAsync(Discount discount);

        /// <summary>Deletes a discount with its product and category mappings and its usage history.</summary>
        Task DeleteDiscountAsync(Discount discount);

        /// <summary>Gets the usage history, newest first; of a discount and/or an order when set.</summary>
        Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
            int pageIndex = 0, int pageSize = int.MaxValue);

        Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
    }

    public class DiscountService : IDiscountService
    {
        protected readonly IRepository<Discount> _discountRepository;
        protected readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;
        protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
        protected readonly IRepository<DiscountCategoryMapping> _discountCategoryMappingRepository;

        public DiscountService(IRepository<Discount> discountRepository,
            IRepository<DiscountUsageHistory> discountUsageHistoryRepository,
            IRepository<DiscountProductMapping> discountProductMappingRepository,
            IRepository<DiscountCategoryMapping> discountCategoryMappingRepository)
        {
            _discountRepository = discountRepository;
            _discountUsageHistoryRepository = discountUsageHistoryRepository;
            _discountProductMappingRepository = discountProductMappingRepository;
            _discountCategoryMappingRepository = discountCategoryMappingRepository;
        }

        public virtual Task<Discount> GetDiscountByIdAsync(int discountId) => _discountRepository.GetByIdAsync(discountId);

        public virtual Task InsertDiscountAsync(Discount discount) => _discountRepository.InsertAsync(discount);

        public virtual Task UpdateDiscountAsync(Discount discount) => _discountRepository.UpdateAsync(discount);

        public virtual async Task DeleteDiscountAsync(Discount discount)
        {
            ArgumentNullException.ThrowIfNull(discount);

            await _discountProductMappingRepository.DeleteAsync(mapping => mapping.DiscountId == discount.Id);
            await _discountCategoryMappingRepository.DeleteAsync(mapping => mapping.DiscountId == discount.Id);
            await _discountUsageHistoryRepository.DeleteAsync(history => history.DiscountId == discount.Id);
            await _discountRepository.DeleteAsync(discount);
        }

        /// <summary>
        /// Unlike nopCommerce, whose method also takes a customer id and an option to include
        /// cancelled orders, this stub filters only by discount and order, so orderId is the second
        /// parameter here.
        /// </summary>
        public virtual Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
            int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _discountUsageHistoryRepository.Table;
            if (discountId.HasValue)
                query = query.Where(history => history.DiscountId == discountId.Value);
            if (orderId.HasValue)
                query = query.Where(history => history.OrderId == orderId.Value);

            return query.OrderByDescending(history => history.CreatedOnUtc).ThenByDescending(history => history.Id)
                .ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual async Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory)
        {
            ArgumentNullException.ThrowIfNull(discountUsageHistory);

            if (discountUsageHistory.CreatedOnUtc == default)
                discountUsageHistory.CreatedOnUtc = DateTime.UtcNow;

            await _discountUsageHistoryRepository.InsertAsync(discountUsageHistory);
        }
    }
}

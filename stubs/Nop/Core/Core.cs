// Stand-in for nopCommerce (the host): Nop.Core types that the plugin calls.
using System.Net.Mail;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }

        int PageSize { get; }

        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <summary>
        /// The stub stores the items exactly as given and keeps pageSize as passed, even zero.
        /// nopCommerce's PagedList raises the page size to at least 1. When no total count is
        /// given, it also takes the page out of the source itself.
        /// </summary>
        public PagedList(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount)
        {
            AddRange(items);
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; }

        public int PageSize { get; }

        public int TotalCount { get; }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    /// <summary>
    /// One store and one signed-in admin: the store context answers the first store and no store scope.
    /// </summary>
    public class StoreContext : IStoreContext, IWorkContext
    {
        protected readonly IRepository<Store> _storeRepository;
        protected readonly IRepository<Customer> _customerRepository;

        public StoreContext(IRepository<Store> storeRepository, IRepository<Customer> customerRepository)
        {
            _storeRepository = storeRepository;
            _customerRepository = customerRepository;
        }

        public Task<Store> GetCurrentStoreAsync() => _storeRepository.Table.OrderBy(s => s.Id).FirstOrDefaultAsync();

        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);

        public Task<Customer> GetCurrentCustomerAsync() =>
            _customerRepository.Table.Where(c => !c.IsSystemAccount && c.Active).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength) =>
            string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || email.Trim() != email)
                return false;

            return MailAddress.TryCreate(email, out var address) && address.Address == email && email.Contains('.', StringComparison.Ordinal);
        }
    }

    public static class MimeTypes
    {
        public const string ImageSvg = "image/svg+xml";

        public const string TextPlain = "text/plain";
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

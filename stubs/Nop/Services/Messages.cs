// Stand-in for nopCommerce (the host): the email account and newsletter services of Nop.Services.Messages.
using Nop.Services.Stores;

namespace Nop.Services.Messages
{
    #region Email accounts

    public interface IEmailAccountService
    {
        /// <summary>Gets an email account by id; null for 0 or a missing account.</summary>
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);

        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailAccountService : IEmailAccountService
    {
        protected readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
        {
            _emailAccountRepository = emailAccountRepository;
        }

        public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

        public virtual async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
            await _emailAccountRepository.Table.OrderBy(account => account.Id).ToListAsync();
    }

    #endregion

    #region Newsletter subscriptions

    public interface INewsLetterSubscriptionService
    {
        /// <summary>Gets the subscriptions of an email, compared without case; of a store and of a type when set.</summary>
        Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int subscriptionTypeId = 0);

        /// <summary>
        /// Inserts a subscription. The stand-in has no event consumers, so publishSubscriptionEvents has nothing to notify.
        /// </summary>
        Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
    }

    public class NewsLetterSubscriptionService : INewsLetterSubscriptionService
    {
        protected readonly IRepository<NewsLetterSubscription> _subscriptionRepository;

        public NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository)
        {
            _subscriptionRepository = subscriptionRepository;
        }

        public virtual async Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0,
            int subscriptionTypeId = 0)
        {
            if (string.IsNullOrWhiteSpace(email))
                return new List<NewsLetterSubscription>();

            var lowered = email.Trim().ToLowerInvariant();
            var query = _subscriptionRepository.Table.Where(subscription => subscription.Email.ToLower() == lowered);
            if (storeId > 0)
                query = query.Where(subscription => subscription.StoreId == storeId);
            if (subscriptionTypeId > 0)
                query = query.Where(subscription => subscription.TypeId == subscriptionTypeId);

            return await query.OrderBy(subscription => subscription.Id).ToListAsync();
        }

        /// <summary>
        /// nopCommerce runs the email through a check that throws when it is not a valid address;
        /// this stub only trims it, so any text, or null, is stored as the email.
        /// </summary>
        public virtual async Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription,
            bool publishSubscriptionEvents = true)
        {
            ArgumentNullException.ThrowIfNull(newsLetterSubscription);

            newsLetterSubscription.Email = newsLetterSubscription.Email?.Trim();
            if (newsLetterSubscription.NewsLetterSubscriptionGuid == Guid.Empty)
                newsLetterSubscription.NewsLetterSubscriptionGuid = Guid.NewGuid();
            if (newsLetterSubscription.CreatedOnUtc == default)
                newsLetterSubscription.CreatedOnUtc = DateTime.UtcNow;

            await _subscriptionRepository.InsertAsync(newsLetterSubscription);
        }
    }

    public interface INewsLetterSubscriptionTypeService
    {
        /// <summary>Gets the subscription types, by display order; for a store when storeId is set.</summary>
        Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0);
    }

    public class NewsLetterSubscriptionTypeService : INewsLetterSubscriptionTypeService
    {
        protected readonly IRepository<NewsLetterSubscriptionType> _subscriptionTypeRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public NewsLetterSubscriptionTypeService(IRepository<NewsLetterSubscriptionType> subscriptionTypeRepository,
            IRepository<StoreMapping> storeMappingRepository)
        {
            _subscriptionTypeRepository = subscriptionTypeRepository;
            _storeMappingRepository = storeMappingRepository;
        }

        public virtual async Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0)
        {
            var query = await _subscriptionTypeRepository.Table.LimitToStoreAsync(_storeMappingRepository, storeId);

            return await query.OrderBy(type => type.DisplayOrder).ThenBy(type => type.Id).ToListAsync();
        }
    }

    #endregion
}

namespace Nop.Services.Messages
{
    using System.Net;
    using Nop.Services.Common;

    public interface IWorkflowMessageService
    {
        Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId);
    }

    /// <summary>
    /// Puts the messages into the e-mail queue, from the default e-mail account.
    /// </summary>
    public class WorkflowMessageService : IWorkflowMessageService
    {
        protected readonly EmailAccountSettings _emailAccountSettings;
        protected readonly IEmailAccountService _emailAccountService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IRepository<QueuedEmail> _queuedEmailRepository;
        protected readonly IStoreContext _storeContext;

        public WorkflowMessageService(EmailAccountSettings emailAccountSettings, IEmailAccountService emailAccountService,
            IGenericAttributeService genericAttributeService, IRepository<QueuedEmail> queuedEmailRepository, IStoreContext storeContext)
        {
            _emailAccountSettings = emailAccountSettings;
            _emailAccountService = emailAccountService;
            _genericAttributeService = genericAttributeService;
            _queuedEmailRepository = queuedEmailRepository;
            _storeContext = storeContext;
        }

        /// <summary>
        /// languageId is ignored here and the subject and body are fixed English text built in
        /// code, whereas nopCommerce renders the password recovery message template for that
        /// language with its tokens, and queues nothing when that template is missing or inactive.
        /// </summary>
        public async Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var account = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();
            var token = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute);
            var link = $"{store?.Url?.TrimEnd('/')}/passwordrecovery/confirm?token={WebUtility.UrlEncode(token)}&guid={customer.CustomerGuid}";
            var email = new QueuedEmail
            {
                From = account?.Email,
                To = customer.Email,
                ToName = $"{customer.FirstName} {customer.LastName}".Trim(),
                Subject = $"{store?.Name}. Password recovery",
                Body = $"To change your password <a href=\"{link}\">click here</a>.",
                EmailAccountId = account?.Id ?? 0,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _queuedEmailRepository.InsertAsync(email);

            return [email.Id];
        }
    }
}

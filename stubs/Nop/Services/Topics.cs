// Stand-in for nopCommerce (the host): the topic service of Nop.Services.Topics.
using Nop.Services.Stores;

namespace Nop.Services.Topics
{
    public interface ITopicService
    {
        /// <summary>Gets the published topic with the system name, compared without case; for a store when storeId is set; null when there is none.</summary>
        Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0);
    }

    public class TopicService : ITopicService
    {
        protected readonly IRepository<Topic> _topicRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public TopicService(IRepository<Topic> topicRepository, IRepository<StoreMapping> storeMappingRepository)
        {
            _topicRepository = topicRepository;
            _storeMappingRepository = storeMappingRepository;
        }

        public virtual async Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            var lowered = systemName.ToLowerInvariant();
            var query = _topicRepository.Table.Where(topic => topic.SystemName.ToLower() == lowered && topic.Published);
            query = await query.LimitToStoreAsync(_storeMappingRepository, storeId);

            return await query.OrderBy(topic => topic.Id).FirstOrDefaultAsync();
        }
    }
}

// Stand-in for nopCommerce (the host): the store and store-mapping services of Nop.Services.Stores.
using System.Linq.Expressions;

namespace Nop.Services.Stores
{
    #region Store

    public interface IStoreService
    {
        /// <summary>Gets a store by id; null for 0 or a missing store.</summary>
        Task<Store> GetStoreByIdAsync(int storeId);

        /// <summary>Gets all stores, by display order.</summary>
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        protected readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public virtual async Task<IList<Store>> GetAllStoresAsync() =>
            await _storeRepository.Table.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).ToListAsync();
    }

    #endregion

    #region Store mapping

    public interface IStoreMappingService
    {
        /// <summary>Gets the ids of the stores an entity is mapped to.</summary>
        Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;

        /// <summary>Maps an entity to a store.</summary>
        Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    public class StoreMappingService : IStoreMappingService
    {
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
        {
            _storeMappingRepository = storeMappingRepository;
        }

        public virtual async Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity)
            where TEntity : BaseEntity, IStoreMappingSupported
        {
            ArgumentNullException.ThrowIfNull(entity);

            var entityName = typeof(TEntity).Name;
            var storeIds = await _storeMappingRepository.Table
                .Where(mapping => mapping.EntityId == entity.Id && mapping.EntityName == entityName)
                .Select(mapping => mapping.StoreId)
                .ToListAsync();

            return storeIds.Distinct().ToArray();
        }

        public virtual async Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId)
            where TEntity : BaseEntity, IStoreMappingSupported
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentOutOfRangeException.ThrowIfZero(storeId);

            await _storeMappingRepository.InsertAsync(new StoreMapping
            {
                EntityName = typeof(TEntity).Name,
                EntityId = entity.Id,
                StoreId = storeId
            });
        }
    }

    /// <summary>
    /// Store limitation of queries, for the services that take a store id: an entity limited to stores is kept
    /// only when it is mapped to the store.
    /// </summary>
    internal static class StoreMappingQueryExtensions
    {
        public static async Task<IQueryable<TEntity>> LimitToStoreAsync<TEntity>(this IQueryable<TEntity> query,
            IRepository<StoreMapping> storeMappingRepository, int storeId) where TEntity : BaseEntity
        {
            if (storeId == 0)
                return query;

            var entityName = typeof(TEntity).Name;
            var mappedIds = await storeMappingRepository.Table
                .Where(mapping => mapping.EntityName == entityName && mapping.StoreId == storeId)
                .Select(mapping => mapping.EntityId)
                .ToListAsync();

            //entity => !entity.LimitedToStores || mappedIds.Contains(entity.Id), on the entity's own property
            var parameter = Expression.Parameter(typeof(TEntity), "entity");
            var limited = Expression.Property(parameter, nameof(IStoreMappingSupported.LimitedToStores));
            var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(int)],
                Expression.Constant(mappedIds), Expression.Property(parameter, nameof(BaseEntity.Id)));
            var predicate = Expression.Lambda<Func<TEntity, bool>>(Expression.OrElse(Expression.Not(limited), contains), parameter);

            return query.Where(predicate);
        }
    }

    #endregion
}

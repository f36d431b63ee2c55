// Stand-in for nopCommerce (the host): the menu service of Nop.Services.Menus (menus and their item trees).
using Nop.Services.Stores;

namespace Nop.Services.Menus
{
    public interface IMenuService
    {
        #region Menus

        /// <summary>Gets the menus that are not deleted, by display order; of a type when set, unpublished ones only with showHidden.</summary>
        Task<IPagedList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false,
            int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>Gets a menu by id; null for 0 or a missing menu.</summary>
        Task<Menu> GetMenuByIdAsync(int menuId);

        Task UpdateMenuAsync(Menu menu);

        /// <summary>Marks a menu deleted.</summary>
        Task DeleteMenuAsync(Menu menu);

        #endregion

        #region Menu items

        /// <summary>Gets a menu item by id; null for 0 or a missing item.</summary>
        Task<MenuItem> GetMenuItemByIdAsync(int menuItemId);

        /// <summary>
        /// Gets the items of a menu (of every menu for 0): under the parent item when set (else from the top level), down
        /// to depth levels (0 for all); in tree order (each item followed by its subitems) with treeSorting, else by display order.
        /// </summary>
        Task<IPagedList<MenuItem>> GetAllMenuItemsAsync(int menuId = 0, int parentMenuItemId = 0, int storeId = 0, int depth = 0,
            bool treeSorting = false, bool showHidden = false, int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>Deletes a menu item and its subitems.</summary>
        Task DeleteMenuItemAsync(MenuItem menuItem);

        #endregion
    }

    public class MenuService : IMenuService
    {
        protected readonly IRepository<Menu> _menuRepository;
        protected readonly IRepository<MenuItem> _menuItemRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public MenuService(IRepository<Menu> menuRepository, IRepository<MenuItem> menuItemRepository,
            IRepository<StoreMapping> storeMappingRepository)
        {
            _menuRepository = menuRepository;
            _menuItemRepository = menuItemRepository;
            _storeMappingRepository = storeMappingRepository;
        }

        #region Menus

        public virtual async Task<IPagedList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false,
            int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _menuRepository.Table.Where(menu => !menu.Deleted);
            if (menuType.HasValue)
            {
                var menuTypeId = (int)menuType.Value;
                query = query.Where(menu => menu.MenuTypeId == menuTypeId);
            }

            if (!showHidden)
                query = query.Where(menu => menu.Published);
            query = await query.LimitToStoreAsync(_storeMappingRepository, storeId);

            return await query.OrderBy(menu => menu.DisplayOrder).ThenBy(menu => menu.Id).ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual Task<Menu> GetMenuByIdAsync(int menuId) => _menuRepository.GetByIdAsync(menuId);

        public virtual Task UpdateMenuAsync(Menu menu) => _menuRepository.UpdateAsync(menu);

        public virtual async Task DeleteMenuAsync(Menu menu)
        {
            ArgumentNullException.ThrowIfNull(menu);

            menu.Deleted = true;
            await _menuRepository.UpdateAsync(menu);
        }

        #endregion

        #region Menu items

        public virtual Task<MenuItem> GetMenuItemByIdAsync(int menuItemId) => _menuItemRepository.GetByIdAsync(menuItemId);

        public virtual async Task<IPagedList<MenuItem>> GetAllMenuItemsAsync(int menuId = 0, int parentMenuItemId = 0, int storeId = 0,
            int depth = 0, bool treeSorting = false, bool showHidden = false, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _menuItemRepository.Table;
            if (menuId > 0)
                query = query.Where(item => item.MenuId == menuId);
            if (!showHidden)
                query = query.Where(item => item.Published);
            query = await query.LimitToStoreAsync(_storeMappingRepository, storeId);

            var items = await query.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id).ToListAsync();

            //walk the tree from the parent (or the top level), level by level; an item whose parent is not among the
            //items, or is another menu's, counts as a top-level item
            var ids = items.Select(item => item.Id).ToHashSet();
            var children = items.ToLookup(item => item.ParentId > 0 && ids.Contains(item.ParentId) ? item.ParentId : 0);

            var result = new List<MenuItem>();
            var visited = new HashSet<int>();
            void Walk(int parentId, int level)
            {
                if (depth > 0 && level > depth)
                    return;

                foreach (var child in children[parentId].Where(child => visited.Add(child.Id)))
                {
                    result.Add(child);
                    Walk(child.Id, level + 1);
                }
            }

            Walk(parentMenuItemId, 1);

            if (!treeSorting)
                result = result.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id).ToList();

            pageSize = Math.Max(pageSize, 1);
            var page = result.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize);

            return new PagedList<MenuItem>(page, pageIndex, pageSize, result.Count);
        }

        public virtual async Task DeleteMenuItemAsync(MenuItem menuItem)
        {
            ArgumentNullException.ThrowIfNull(menuItem);

            var subitems = await _menuItemRepository.Table.Where(item => item.ParentId == menuItem.Id).ToListAsync();
            foreach (var subitem in subitems)
                await DeleteMenuItemAsync(subitem);

            await _menuItemRepository.DeleteAsync(menuItem);
        }

        #endregion
    }
}

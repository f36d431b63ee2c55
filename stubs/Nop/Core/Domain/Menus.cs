// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Menus;

public class Menu : BaseEntity
{
    public string Name { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public bool DisplayAllCategories { get; set; }

    public int MenuTypeId { get; set; }

    public MenuType MenuType
    {
        get => (MenuType)MenuTypeId;
        set => MenuTypeId = (int)value;
    }

    public int DisplayOrder { get; set; }

    public bool LimitedToStores { get; set; }
}

public class MenuItem : BaseEntity
{
    public int MenuId { get; set; }

    public int ParentId { get; set; }

    public int DisplayOrder { get; set; }

    public bool Published { get; set; }

    public bool LimitedToStores { get; set; }
}

public enum MenuType
{
    CategoriesMenu = 0
}

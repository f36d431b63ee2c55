// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }

    public string Url { get; set; }

    public int DisplayOrder { get; set; }

    public int DefaultLanguageId { get; set; }
}

public class StoreMapping : BaseEntity
{
    public string EntityName { get; set; }

    public int EntityId { get; set; }

    public int StoreId { get; set; }
}

public interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}

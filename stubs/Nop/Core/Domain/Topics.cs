// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Topics;

public class Topic : BaseEntity
{
    public string SystemName { get; set; }

    public bool Published { get; set; }

    public bool LimitedToStores { get; set; }
}

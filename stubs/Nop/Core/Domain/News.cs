// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.News;

public class NewsItem : BaseEntity
{
}

public class NewsComment : BaseEntity
{
}

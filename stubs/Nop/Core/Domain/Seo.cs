// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Seo;

public class UrlRecord : BaseEntity
{
    public int EntityId { get; set; }

    public string EntityName { get; set; }

    public string Slug { get; set; }

    public int LanguageId { get; set; }

    public bool IsActive { get; set; }
}

public class SeoSettings : ISettings
{
    public List<string> ReservedUrlRecordSlugs { get; set; } = new();
}

public interface ISlugSupported
{
}

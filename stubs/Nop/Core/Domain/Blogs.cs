// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.Blogs;

public class BlogPost : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Title { get; set; }

    public string Body { get; set; }

    public string BodyOverview { get; set; }

    public string Tags { get; set; }

    public bool AllowComments { get; set; }

    public string MetaTitle { get; set; }

    public string MetaDescription { get; set; }

    public int LanguageId { get; set; }

    public bool LimitedToStores { get; set; }

    public DateTime? StartDateUtc { get; set; }

    public DateTime? EndDateUtc { get; set; }

    public bool IncludeInSitemap { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class BlogComment : BaseEntity
{
    public int BlogPostId { get; set; }

    public int CustomerId { get; set; }

    public string CommentText { get; set; }

    public bool IsApproved { get; set; }

    public int StoreId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

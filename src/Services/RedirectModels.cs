/*
 * Plain data holders with no behaviour of their own: a stored redirect with its target URL, status
 * code, linked entity and prefix-match flag; an entity reference; a set of URL prefixes plus a
 * policy-page switch; and a match result carrying redirect kind and source.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

public class RedirectEntry
{
    public int Id { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }
    public int KindId { get; set; }
    public bool MatchPrefix { get; set; }
}

public class RedirectEntity
{
    public string EntityName { get; set; }
    public int EntityId { get; set; }
}

public class RedirectBases
{
    /// <summary>
    /// Each prefix starts from the matching WixMigrationSettings default, so a new instance carries
    /// those values until a caller overrides them.
    /// </summary>
    public string ProductPrefix { get; set; } = WixMigrationSettings.DefaultProductUrlPrefix;
    public string CategoryPrefix { get; set; } = WixMigrationSettings.DefaultCategoryUrlPrefix;
    public string PostPrefix { get; set; } = WixMigrationSettings.DefaultBlogPostUrlPrefix;
    public bool MapPolicyPages { get; set; } = true;
}

public class RedirectMatch
{
    public int RedirectId { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public Domain.RedirectKind Kind { get; set; }
    public RedirectSource Source { get; set; }
    public string EntityName { get; set; }
}

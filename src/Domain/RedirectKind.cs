namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Migrated / generated redirect surfaces. Also used for TargetKind on manual blocklist rows.
/// </summary>
public enum RedirectKind
{
    /// <summary>Wix product page</summary>
    Product = 1,

    /// <summary>Wix category page</summary>
    Category = 2,

    /// <summary>Wix static HTML page</summary>
    Page = 3,

    /// <summary>Wix blog root</summary>
    Blog = 4,

    /// <summary>Wix blog post</summary>
    Post = 5,

    /// <summary>Wix blog category</summary>
    BlogCategory = 6,

    /// <summary>Wix blog tag</summary>
    BlogTag = 7,

    /// <summary>WixRedirect row (arbitrary source path to destination)</summary>
    WixRedirect = 8,

    /// <summary>Manual blocklist entry</summary>
    Manual = 9
}

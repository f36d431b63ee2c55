namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// How a child request was resolved against <see cref="Domain.MigrationRedirect"/>.
/// </summary>
public enum RedirectSource
{
    /// <summary>
    /// Matched a migrated row in the database.
    /// </summary>
    Row = 0,

    /// <summary>
    /// Matched the built-in WixRedirect auth/forbidden static path list
    /// (sign-in-or-up/auth, signin, sign-up, forbidden) — no database row.
    /// </summary>
    Path = 1,

    /// <summary>
    /// Matched the generic WixRedirect pattern (source_pages.json).
    /// Covers dynamic blog/catalog/account/error/auth entries migrated at runtime.
    /// </summary>
    Pattern = 2
}

/*
 * Holds one stored redirect for a store: a source path with its hash, a target URL, an optional
 * prefix match, a status code, an active flag, hit counters and the nopCommerce row it points to.
 * Kind wraps KindId by casting.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

public class MigrationRedirect : BaseEntity
{
    /// <summary>Winkel waartoe deze redirect behoort.</summary>
    public int StoreId { get; set; }

    public string SourcePath { get; set; }

    public string SourcePathHash { get; set; }

    public string TargetUrl { get; set; }

    public bool MatchPrefix { get; set; }

    public int KindId { get; set; }

    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int StatusCode { get; set; }

    public bool IsActive { get; set; }

    public int HitCount { get; set; }

    /// <summary>
    /// This is nullable, so on a new instance it stays null until some code sets a hit time.
    /// </summary>
    public DateTime? LastHitUtc { get; set; }

    public int RunId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public RedirectKind Kind
    {
        get => (RedirectKind)KindId;
        set => KindId = (int)value;
    }
}

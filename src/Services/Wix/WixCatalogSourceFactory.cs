/*
 * Maps a catalog version to the matching injected source; any other version yields null, so
 * callers must check.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class WixCatalogSourceFactory
{
    protected readonly WixCatalogV1Source _v1Source;
    protected readonly WixCatalogV3Source _v3Source;

    public WixCatalogSourceFactory(WixCatalogV1Source v1Source, WixCatalogV3Source v3Source)
    {
        _v1Source = v1Source;
        _v3Source = v3Source;
    }

    /// <summary>
    /// Each call hands back the same injected instance rather than a new one.
    /// </summary>
    public virtual IWixCatalogSource Get(WixCatalogVersion version) => version switch
    {
        WixCatalogVersion.V1 => _v1Source,
        WixCatalogVersion.V3 => _v3Source,
        _ => null
    };
}

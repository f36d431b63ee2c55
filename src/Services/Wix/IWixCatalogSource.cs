using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Paged reader over one Wix catalog version.
/// </summary>
public interface IWixCatalogSource
{
    /// <summary>Catalog version served by this source.</summary>
    WixCatalogVersion Version { get; }

    /// <summary>Read product pages starting at the given position.</summary>
    IAsyncEnumerable<WixPage> ReadProductPagesAsync(WixCatalogContext context, string position, int pageSize, CancellationToken cancellationToken);

    /// <summary>Read category pages starting at the given position.</summary>
    IAsyncEnumerable<WixPage> ReadCategoryPagesAsync(WixCatalogContext context, string position, int pageSize, CancellationToken cancellationToken);

    /// <summary>Read brand pages starting at the given position.</summary>
    IAsyncEnumerable<WixPage> ReadBrandPagesAsync(WixCatalogContext context, string position, int pageSize, CancellationToken cancellationToken);

    /// <summary>Read inventory pages for the given products starting at the given position.</summary>
    IAsyncEnumerable<WixPage> ReadInventoryPagesAsync(WixCatalogContext context, IList<string> productIds, string position, int pageSize, CancellationToken cancellationToken);
}

/// <summary>Wix catalog version for migration API.</summary>
public enum WixCatalogVersion
{
    /// <summary>
    /// Zero, so a version not yet probed reads as Unknown, which is distinct from NotInstalled. V1
    /// and V3 equal their catalog numbers, unlike the 10 and 20 in CatalogVersionMode, so map
    /// between the two enums by name and never by cast.
    /// </summary>
    Unknown = 0,

    /// <summary>v1 Catalog: Products.QueryProductsWithInventory → WixCatalogProduct-v1</summary>
    V1 = 1,

    /// <summary>v3 API Catalog: Stores.QueryProducts → WixCatalogProduct-v3</summary>
    V3 = 3,

    /// <summary>Neither app installed/usable on the site.</summary>
    NotInstalled = 9
}

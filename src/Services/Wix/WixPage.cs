using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>One page of a paged Wix list read.</summary>
public class WixPage
{
    /// <summary>The records the page carried.</summary>
    public IList<JsonElement> Items { get; set; } = new List<JsonElement>();

    /// <summary>The page size the reader asked for.</summary>
    public int PageSize { get; set; }

    /// <summary>The total record count the response reported, or null when it reported none.</summary>
    public int? Total { get; set; }

    /// <summary>The position the next request must resume at; equal to <see cref="WixPagedReader.EndPosition"/> on the last page.</summary>
    public string Cursor { get; set; }
}

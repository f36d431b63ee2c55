using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// What came back from a single capped request to a Wix endpoint — its status code,
/// error, reported total and first record — without paging the whole collection.
/// </summary>
public class WixProbe
{
    /// <summary>True when the request succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>The HTTP status code that came back.</summary>
    public int StatusCode { get; set; }

    /// <summary>A human-readable description of a failure.</summary>
    public string Error { get; set; }

    /// <summary>The Wix-reported error code on a failure.</summary>
    public string ErrorCode { get; set; }

    /// <summary>The running total the response reported, or null when the collection reported none.</summary>
    public int? Total { get; set; }

    /// <summary>How many records the reply carried — at most one page.</summary>
    public int ItemCount { get; set; }

    /// <summary>The first record of the reply, for display.</summary>
    public JsonElement First { get; set; }

    /// <summary>The whole parsed reply.</summary>
    public JsonElement Json { get; set; }

    /// <summary>True when the answer was 401 or 403.</summary>
    public bool IsPermissionDenied => StatusCode is 401 or 403;

    /// <summary>True when the endpoint path does not exist.</summary>
    public bool IsNotFound => StatusCode == 404;
}

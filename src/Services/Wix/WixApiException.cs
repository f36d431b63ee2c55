/*
 * Wraps an optional response so callers can classify failures by HTTP status; with no response the
 * status reads 0 and every flag is false.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class WixApiException : Exception
{
    public WixApiException(string message, WixResponse response = null, Exception innerException = null)
        : base(message, innerException)
    {
        Response = response;
    }

    public WixResponse Response { get; }
    public string Code => Response?.ErrorCode;
    public int StatusCode => Response?.StatusCode ?? 0;
    public bool IsAuthenticationError => StatusCode == 401;
    public bool IsPermissionDenied => StatusCode is 401 or 403;
    public bool IsNotFound => StatusCode == 404;
    public bool IsThrottled => StatusCode == 429;
    /// <summary>
    /// A timeout counts as a server error at any status, and so does status 0 when the response
    /// carries non-empty error text.
    /// </summary>
    public bool IsServerError => Response != null
        && (StatusCode >= 500 || Response.IsTimeout || (StatusCode == 0 && !string.IsNullOrEmpty(Response.Error)));
}

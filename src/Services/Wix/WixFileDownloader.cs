using System.Text;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Downloads files (images, sitemaps) over plain HTTP, reporting failures in the result rather than throwing.
/// </summary>
public class WixFileDownloader
{
    #region Fields

    protected readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public WixFileDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    #endregion

    #region Utilities

    /// <summary>Reads a body up to a size limit (0 for none); null when the body is larger.</summary>
    protected static async Task<byte[]> ReadAsync(HttpContent content, long maxBytes, CancellationToken cancellationToken)
    {
        if (maxBytes > 0 && content.Headers.ContentLength > maxBytes)
            return null;

        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;

        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (maxBytes > 0 && buffer.Length > maxBytes)
                return null;
        }

        return buffer.ToArray();
    }

    /// <summary>Fetches a body of at most maxBytes bytes (0 for no limit); on failure Bytes is null and Error tells why.</summary>
    protected virtual async Task<(byte[] Bytes, string MimeType, string Error, int Status)> FetchAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
                return (null, null, $"{url}: HTTP {status}", status);

            return await ReadAsync(response.Content, maxBytes, cancellationToken) is { } bytes
                ? (bytes, response.Content.Headers.ContentType?.MediaType, null, status)
                : (null, null, $"{url}: larger than {maxBytes} bytes", status);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or UriFormatException or IOException ||
                                          exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (null, null, $"{url}: {exception.Message}", 0);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Downloads a file of at most <paramref name="maxBytes"/> bytes (0 for no limit). Bytes and MimeType are
    /// null and Error tells why when the download fails or the file is larger.
    /// </summary>
    public virtual async Task<(byte[] Bytes, string MimeType, string Error)> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        var (bytes, mimeType, error, _) = await FetchAsync(url, maxBytes, cancellationToken);
        return (bytes, mimeType, error);
    }

    /// <summary>
    /// Downloads a text file of at most <see cref="WixMigrationDefaults.MaxTextDownloadBytes"/> bytes. The text is
    /// null and the error tells why when the download fails; status is the HTTP status, 0 when none came back.
    /// </summary>
    public virtual async Task<(string text, string error, int status)> GetTextAsync(string url, CancellationToken cancellationToken)
    {
        var (bytes, _, error, status) = await FetchAsync(url, WixMigrationDefaults.MaxTextDownloadBytes, cancellationToken);
        return (bytes is null ? null : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), error, status);
    }

    #endregion
}

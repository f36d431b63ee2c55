using System;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Resolves Wix media references and media urls into full URLs.
/// </summary>
public static class WixMedia
{
    // A Wix media file name: no "~mv2" marker, no path separator and no spaces.
    private static bool IsMediaFilename(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Contains("~mv2", StringComparison.Ordinal) &&
        !value.Contains('/') &&
        !value.Contains(' ');

    /// <summary>
    /// Converts a value into a full media url.
    /// Returns <c>null</c> when the value is neither a Wix media url nor a plausible file name.
    /// </summary>
    public static string Url(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();

        // A Wix media url: the second path part, or the only one, is the file name.
        if (value.StartsWith(WixMigrationDefaults.WixMediaUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var entityId = value[WixMigrationDefaults.WixMediaUrlPrefix.Length..];
            var anchor = entityId.IndexOf('#');
            if (anchor >= 0)
                entityId = entityId[..anchor];

            var parts = entityId.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var fileValue = parts.Length >= 2 ? parts[1] : parts.FirstOrDefault();

            return string.IsNullOrEmpty(fileValue) ? null : WixMigrationDefaults.MediaBaseUrl + fileValue;
        }

        // The url of a Wix Video item as shown on the site, ".../video/<file id>/<video id>".
        if (value.StartsWith(WixMigrationDefaults.WixVideosUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var entityId = value[WixMigrationDefaults.WixVideosUrlPrefix.Length..];
            var anchor = entityId.IndexOf('#');
            if (anchor >= 0)
                entityId = entityId[..anchor];

            var parts = entityId.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var videoId = parts.Length >= 2 ? parts[1] : parts.FirstOrDefault();

            return string.IsNullOrEmpty(videoId) ? null : VideoUrl(videoId);
        }

        const string embedPrefix = "embed/";
        if (value.StartsWith(embedPrefix, StringComparison.Ordinal))
            value = WixMigrationDefaults.YoutubeEmbedBaseUrl + value[embedPrefix.Length..];

        // A file hosted by Wix.
        if (value.StartsWith(WixMigrationDefaults.WixVideoHost, StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(WixMigrationDefaults.MediaBaseUrl, StringComparison.OrdinalIgnoreCase))
            return OriginalUrl(value);

        if (!IsMediaFilename(value))
            return null;

        return WixMigrationDefaults.MediaBaseUrl + value;
    }

    /// <summary>
    /// Converts a raw media value or its nested object into a full media url.
    /// </summary>
    public static string Url(JsonElement? source)
    {
        if (source is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
            return null;

        if (source.Value.ValueKind == JsonValueKind.String)
            return Url(source.Value.GetString());

        return Url(WixJson.Str(source.Value, "name"))
               ?? Url(WixJson.Str(source.Value, "fileName"));
    }

    /// <summary>
    /// The url of the original media behind a Wix transformed version.
    /// Urls of other hosts are returned trimmed; values that are not absolute urls are returned as they are.
    /// </summary>
    public static string OriginalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return url;

        if (!uri.Host.EndsWith("wixstatic.com", StringComparison.OrdinalIgnoreCase))
            return url.Trim();

        var path = uri.AbsolutePath;
        var directive = path.IndexOf("/v1/", StringComparison.OrdinalIgnoreCase);
        if (directive >= 0)
            path = path[..directive];

        return "https://" + uri.Host.ToLowerInvariant() + path;
    }

    /// <summary>
    /// The public url of a Wix video. A value that is already such a url is returned as-is.
    /// </summary>
    public static string VideoUrl(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        id = id.Trim();

        if (id.StartsWith(WixMigrationDefaults.VideoBaseUrl, StringComparison.OrdinalIgnoreCase))
            return id;

        // A value holding a path, "<file id>/<video id>", is appended as it is.
        if (id.Contains('/'))
            return WixMigrationDefaults.VideoBaseUrl + id.TrimStart('/');

        return WixMigrationDefaults.VideoBaseUrl + id + WixMigrationDefaults.HighResVideoPath;
    }

    /// <summary>
    /// Whether the url is an http(s) url of a video service with an embedded player —
    /// YouTube, Vimeo, Dailymotion or Wistia.
    /// </summary>
    public static bool IsEmbeddableVideo(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;

        var host = uri.Host.ToLowerInvariant();

        return new[] { "youtube", "vimeo", "dailymotion", "wistia" }
            .Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal));
    }

    /// <summary>
    /// Turns a YouTube or Vimeo video url into the url of its player embed.
    /// Any other url, or one that already is an embed, is returned unchanged.
    /// </summary>
    public static string EmbedUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        var host = uri.Host.ToLowerInvariant();

        // youtu.be/<id> and www.youtube.com/watch?v=<id> both run at www.youtube.com/embed/<id>.
        if (host.EndsWith("youtu.be"))
            return WixMigrationDefaults.YoutubeEmbedBaseUrl + uri.AbsolutePath.Trim('/');

        if (host.EndsWith("youtube.com"))
        {
            if (uri.AbsolutePath.StartsWith("/embed/", StringComparison.OrdinalIgnoreCase))
                return url;

            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("v", out var videoParam) &&
                !string.IsNullOrEmpty(videoParam))
                return WixMigrationDefaults.YoutubeEmbedBaseUrl + videoParam;

            if (uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase))
                return WixMigrationDefaults.YoutubeEmbedBaseUrl +
                       uri.AbsolutePath["/shorts/".Length..].Trim('/');
        }

        // A Vimeo id is the last numeric part of the url path.
        if (host.EndsWith("vimeo.com") && !host.StartsWith("player."))
        {
            var videoId = uri.AbsolutePath.Trim('/')
                .Split('/')
                .LastOrDefault(part => part.All(char.IsDigit));

            if (!string.IsNullOrEmpty(videoId))
                return WixMigrationDefaults.VimeoEmbedBaseUrl + videoId;
        }

        return url;
    }
}

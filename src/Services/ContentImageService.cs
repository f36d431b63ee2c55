using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// Routes the images inside migrated rich-text content onto nopCommerce media.
///
/// Each image is matched on its bare media id (not its URL), so a file that Wix serves both as
/// an original and as a width-suffixed "_w120" variant is one asset with several names (see
/// <see cref="WixKey.ForImage"/>). A content image that resolves through the media map is linked
/// to the picture it already became; one that does not resolve is added to the library and
/// linked in place. Where an image cannot be brought in, the tag is left exactly as it was - it
/// never points anywhere it did not already point.
/// </summary>
public class ContentImageService
{
	protected readonly IPictureService _pictureService;
	protected readonly MediaSettings _mediaSettings;
	protected readonly MigrationMapService _mapService;
	protected readonly WixFileDownloader _fileDownloader;

	public ContentImageService(
		IPictureService pictureService,
		MediaSettings mediaSettings,
		MigrationMapService mapService,
		WixFileDownloader fileDownloader)
	{
		_pictureService = pictureService;
		_mediaSettings = mediaSettings;
		_mapService = mapService;
		_fileDownloader = fileDownloader;
	}

	/// <summary>
	/// Resolves an image URL the way a browser would: Wix's internal form is unwrapped, relative
	/// paths are anchored on the store, and protocol-relative ones get the scheme the site uses.
	/// Null when the URL cannot be made absolute.
	/// </summary>
	protected static Uri Resolve(string url, string siteUrl)
	{
		if (string.IsNullOrWhiteSpace(url))
			return null;

		// Wix's internal form is an indirection, not the image itself - the file behind it still
		// has an HTTP home, and that is the only thing that can be downloaded.
		if (url.StartsWith(WixMigrationDefaults.WixMediaUrlPrefix, StringComparison.OrdinalIgnoreCase))
			url = WixMedia.Url(url);

		// Protocol-relative URLs are served over the same scheme the site itself is currently on.
		if (url.StartsWith("//", StringComparison.Ordinal))
			url = (siteUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "http:" : "https:") + url;

		if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) &&
		    (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
			return absolute;

		if (string.IsNullOrEmpty(siteUrl))
			return null;

		return Uri.TryCreate(siteUrl + '/', UriKind.Absolute, out var baseUri) &&
		       Uri.TryCreate(baseUri, url, out var relative)
			? relative
			: null;
	}

	/// <summary>
	/// Whether an image belongs to the store being migrated, and so has to be re-hosted.
	/// Anything external is left alone.
	/// </summary>
	protected static bool IsSiteImage(Uri image, string siteUrl)
	{
		// Hosts with or without their www prefix are the same host here, so the comparison is
		// done on the bare name.
		static string Bare(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

		if (image == null)
			return false;

		Uri.TryCreate(siteUrl, UriKind.Absolute, out var site);

		return image.Host.EndsWith(".wixsite.com", StringComparison.OrdinalIgnoreCase) ||
		       image.Host.EndsWith("wixstatic.com", StringComparison.OrdinalIgnoreCase) ||
		       image.Host.EndsWith(".editorx.io", StringComparison.OrdinalIgnoreCase) ||
		       (site != null && string.Equals(Bare(image.Host), Bare(site.Host), StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Rewrites every image reference in a piece of content: each one is resolved to its media
	/// map entry if there is one, and downloaded and inserted as a picture if there is not.
	/// </summary>
	public virtual async Task<string> ProcessAsync(MigrationContext context, string html, string name)
	{
		var settings = context.Settings;
		if (string.IsNullOrEmpty(html) || settings.ContentImagesMode != ContentImagesMode.Download)
			return html ?? string.Empty;

		var siteUrl = MigrationSettingsService.NormalizeSiteUrl(context.Site?.SiteUrl ?? settings.SiteUrl);

		// Only the references worth working on are kept: stores with no site URL cannot resolve
		// relative paths at all, and external hosts (a theme asset, an embedded CDN image) are
		// not part of the migration.
		var images = HtmlHelper.ExtractImageUrls(html)
			.Select(url => (Written: url, Resolved: Resolve(url, siteUrl)))
			.Where(image => IsSiteImage(image.Resolved, siteUrl))
			.ToList();

		if (!images.Any())
			return html;

		// Images already through the migration are linked to the picture they became. The rest
		// become real nopCommerce media. Each image is matched on its bare media id, so a file
		// that Wix serves at both a bare URL and a width-suffixed "_wN" variant is looked up -
		// and added once - as one asset.
		var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
		var toDownload = new List<(string Written, string Url, string Key)>();

		foreach (var (written, resolved) in images)
		{
			var url = WixMedia.OriginalUrl(resolved.ToString());
			var key = WixKey.ForImage(url);

			if (await _mapService.GetAsync(context.StoreId, key) is { } entry &&
			    await _pictureService.GetPictureByIdAsync(entry.NopEntityId) is { } picture)
				replacements[written] = await _pictureService.GetPictureUrlAsync(picture.Id, 0, false, "/", PictureType.Entity);
			else
				toDownload.Add((written, url, key));
		}

		if (toDownload.Any())
		{
			var groups = toDownload.GroupBy(item => item.Key, StringComparer.Ordinal).ToList();
			var maxBytes = settings.SkipImagesLargerThanMb > 0
				? (long)settings.SkipImagesLargerThanMb * 1024 * 1024
				: 0;

			var gate = new SemaphoreSlim(Math.Clamp(settings.ImageDownloadParallelism, 1, 16));
			try
			{
				var downloads = await Task.WhenAll(groups.Select(async group =>
				{
					await gate.WaitAsync(context.CancellationToken);
					try
					{
						return (group, image: await _fileDownloader.DownloadAsync(
							group.First().Url, maxBytes, context.CancellationToken));
					}
					finally
					{
						gate.Release();
					}
				}));

				// Inserted and linked one at a time, once all downloads have finished.
				foreach (var (group, result) in downloads)
				{
					if (result.Bytes == null)
						continue;

					// SVG is only taken in where the store allows SVG uploads.
					var isSvg = string.Equals(result.MimeType, MimeTypes.ImageSvg, StringComparison.OrdinalIgnoreCase);
					if (isSvg && !_mediaSettings.AllowSvgUploads)
						continue;

					var first = group.First();
					var seo = await _pictureService.GetPictureSeNameAsync(CommonHelper.EnsureMaximumLength(name ?? "image", 100));
					var picture = await _pictureService.InsertPictureAsync(result.Bytes, result.MimeType, seo, null, null, true, validateBinary: !isSvg);

					var sourcePayloadJson = JsonSerializer.Serialize(
						new Dictionary<string, string> { ["sourceUrl"] = first.Url });

					await _mapService.SaveAsync(context.StoreId, WixEntityType.ProductMedia, first.Key, NopEntityNames.Picture,
						picture.Id, context.Run.Id, true, null, 0, null, null, sourcePayloadJson, null);

					var url = await _pictureService.GetPictureUrlAsync(picture.Id, 0, false, "/", PictureType.Entity);
					foreach (var alt in group)
						replacements[alt.Written] = url;
				}
			}
			finally
			{
				gate?.Dispose();
			}
		}

		return HtmlHelper.ReplaceImageUrls(html, replacements);
	}
}

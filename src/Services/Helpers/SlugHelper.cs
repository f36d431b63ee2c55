using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Services.Seo;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// SE names. <see cref="EnsureSlugAsync{T}"/> saves them through the core and keeps the original
/// platform slug as an inactive URL record when the core changed it. <see cref="ToSlugAsync"/> converts
/// plain names for URL lookups.
/// </summary>
public class SlugHelper
{
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly SeoSettings _seoSettings;

    public SlugHelper(IUrlRecordService urlRecordService, SeoSettings seoSettings)
    {
        _urlRecordService = urlRecordService;
        _seoSettings = seoSettings;
    }

    /// <summary>
    /// Persists the slug through the core. When the core saved a different SE name for the platform
    /// slug, the original slug is kept as an inactive URL record of the entity, unless it is too long,
    /// reserved or already held by another record.
    /// </summary>
    public virtual async Task<string> EnsureSlugAsync<T>(T entity, string slug, string name, int languageId = 0)
        where T : BaseEntity, ISlugSupported
    {
        slug = DecodeSlug(slug);
        var candidate = Nop.Core.CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(slug) ? name : slug.Trim(),
            WixMigrationDefaults.NewSlugMaxLength);

        var saved = await _urlRecordService.ValidateSeNameAsync(entity, candidate, name, true);
        await _urlRecordService.SaveSlugAsync(entity, saved, languageId);

        if (languageId != 0 || string.IsNullOrWhiteSpace(slug))
            return saved;

        var original = slug.Trim().ToLowerInvariant();

        // same slug, reserved slug or overflow: nothing to restore
        if (string.Equals(saved, original, StringComparison.OrdinalIgnoreCase) ||
            original.Length > 400 ||
            _seoSettings.ReservedUrlRecordSlugs?.Contains(original, StringComparer.OrdinalIgnoreCase) == true)
            return saved;

        if (await _urlRecordService.GetBySlugAsync(original) is null)
        {
            await _urlRecordService.InsertUrlRecordAsync(new UrlRecord
            {
                EntityId = entity.Id,
                EntityName = typeof(T).Name,
                Slug = original,
                LanguageId = 0,
                IsActive = false
            });
        }

        return saved;
    }

    /// <summary>
    /// Converts a name into a slug without registering it: the SE engine when it yields characters,
    /// otherwise a hash of the name cut to sixteen characters.
    /// </summary>
    public virtual async Task<string> ToSlugAsync(string name)
    {
        var slug = await _urlRecordService.GetSeNameAsync(name ?? string.Empty, true, false);
        return string.IsNullOrEmpty(slug) ? GetShortHash(name) : slug;
    }

    /// <summary>Hash of the text cut to sixteen characters, rendered lower-case.</summary>
    protected static string GetShortHash(string text) =>
        WixRestClient.GetHash(text)[..16].ToLowerInvariant();

    /// <summary>
    /// Percent-decodes a platform slug; slugs may carry UTF characters and the SE engine and URL
    /// records expect their plain form. Slugs without percent signs pass through; a malformed escape
    /// keeps the input.
    /// </summary>
    public static string DecodeSlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug) || !slug.Contains('%'))
            return slug;

        try
        {
            return Uri.UnescapeDataString(slug);
        }
        catch (UriFormatException)
        {
            return slug;
        }
    }
}

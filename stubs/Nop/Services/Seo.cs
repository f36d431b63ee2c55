// Stand-in for nopCommerce (the host): the URL record service of Nop.Services.Seo (slugs of entities).
using System.Globalization;
using System.Text;

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        /// <summary>Gets the active slug of an entity in a language; an empty string when there is none.</summary>
        Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId);

        /// <summary>Gets the URL record with the slug, compared without case (an active one first); null when there is none.</summary>
        Task<UrlRecord> GetBySlugAsync(string slug);

        /// <summary>
        /// Makes a slug for an entity from the SE name (or, when that gives none and ensureNotEmpty is set, from the name,
        /// else the entity id), unique among the URL records of other entities and not reserved: "-2", "-3"... is added.
        /// </summary>
        Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;

        /// <summary>
        /// Makes the slug the entity's active one in the language: an existing record of the entity with the slug is
        /// activated, else one is inserted; the entity's other records of the language are deactivated. An empty slug
        /// deactivates the active one.
        /// </summary>
        Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;

        Task InsertUrlRecordAsync(UrlRecord urlRecord);

        /// <summary>
        /// Makes a lowercase URL slug of a name: letters and digits are kept (non-Latin ones only with allowUnicodeCharsInUrls;
        /// accents are dropped with convertNonWesternChars), other characters become single hyphens.
        /// </summary>
        Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls);
    }

    public class UrlRecordService : IUrlRecordService
    {
        /// <summary>The longest slug that is stored.</summary>
        protected const int MaxSlugLength = 400;

        protected readonly IRepository<UrlRecord> _urlRecordRepository;
        protected readonly SeoSettings _seoSettings;

        public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, SeoSettings seoSettings)
        {
            _urlRecordRepository = urlRecordRepository;
            _seoSettings = seoSettings;
        }

        public virtual async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId)
        {
            var record = await _urlRecordRepository.Table
                .Where(item => item.EntityId == entityId && item.EntityName == entityName && item.LanguageId == languageId && item.IsActive)
                .OrderBy(item => item.Id)
                .FirstOrDefaultAsync();

            return record?.Slug ?? string.Empty;
        }

        public virtual async Task<UrlRecord> GetBySlugAsync(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return null;

            var lowered = slug.ToLowerInvariant();
            return await _urlRecordRepository.Table
                .Where(item => item.Slug.ToLower() == lowered)
                .OrderByDescending(item => item.IsActive)
                .ThenBy(item => item.Id)
                .FirstOrDefaultAsync();
        }

        public virtual async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty)
            where T : BaseEntity, ISlugSupported
        {
            ArgumentNullException.ThrowIfNull(entity);

            seName = await GetSeNameAsync(seName, true, false);
            if (string.IsNullOrEmpty(seName) && ensureNotEmpty)
                seName = await GetSeNameAsync(name, true, false);
            if (string.IsNullOrEmpty(seName) && ensureNotEmpty)
                seName = entity.Id.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(seName))
                return seName;

            seName = CommonHelper.EnsureMaximumLength(seName, MaxSlugLength);

            var entityName = typeof(T).Name;
            var candidate = seName;
            for (var i = 2; await IsTakenAsync(candidate, entity.Id, entityName); i++)
            {
                var suffix = "-" + i.ToString(CultureInfo.InvariantCulture);
                candidate = CommonHelper.EnsureMaximumLength(seName, MaxSlugLength - suffix.Length) + suffix;
            }

            return candidate;
        }

        public virtual async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
        {
            ArgumentNullException.ThrowIfNull(entity);

            var entityName = typeof(T).Name;
            var records = await _urlRecordRepository.Table
                .Where(item => item.EntityId == entity.Id && item.EntityName == entityName && item.LanguageId == languageId)
                .OrderBy(item => item.Id)
                .ToListAsync();

            var target = string.IsNullOrEmpty(slug)
                ? null
                : records.FirstOrDefault(item => string.Equals(item.Slug, slug, StringComparison.OrdinalIgnoreCase));

            foreach (var record in records.Where(record => record.IsActive && record != target))
            {
                record.IsActive = false;
                await _urlRecordRepository.UpdateAsync(record);
            }

            if (string.IsNullOrEmpty(slug))
                return;

            if (target == null)
            {
                await InsertUrlRecordAsync(new UrlRecord
                {
                    EntityId = entity.Id,
                    EntityName = entityName,
                    Slug = slug,
                    LanguageId = languageId,
                    IsActive = true
                });
                return;
            }

            if (!target.IsActive)
            {
                target.IsActive = true;
                await _urlRecordRepository.UpdateAsync(target);
            }
        }

        public virtual Task InsertUrlRecordAsync(UrlRecord urlRecord) => _urlRecordRepository.InsertAsync(urlRecord);

        public virtual Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls)
        {
            if (string.IsNullOrWhiteSpace(name))
                return Task.FromResult(string.Empty);

            var text = name.Trim().ToLowerInvariant();

            //accented letters become their base letters: "é" is "e"
            if (convertNonWesternChars)
            {
                var decomposed = text.Normalize(NormalizationForm.FormD);
                text = new string(decomposed
                    .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    .ToArray()).Normalize(NormalizationForm.FormC);
            }

            var builder = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                var keep = ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'
                    || allowUnicodeCharsInUrls && char.IsLetterOrDigit(ch);

                if (keep)
                    builder.Append(ch);
                else if (builder.Length > 0 && builder[^1] != '-')
                    builder.Append('-');
            }

            return Task.FromResult(builder.ToString().Trim('-'));
        }

        /// <summary>Whether the slug is reserved or held by a URL record of another entity.</summary>
        protected virtual async Task<bool> IsTakenAsync(string slug, int entityId, string entityName)
        {
            if (_seoSettings.ReservedUrlRecordSlugs?.Contains(slug, StringComparer.OrdinalIgnoreCase) == true)
                return true;

            var lowered = slug.ToLowerInvariant();
            return await _urlRecordRepository.Table.AnyAsync(item => item.Slug.ToLower() == lowered
                && (item.EntityId != entityId || item.EntityName != entityName));
        }
    }
}

// Stand-in for nopCommerce (the host): locale resources in the resource table, languages, enum texts.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        protected readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// This stub ignores storeId and orders by id alone. nopCommerce also drops languages not
        /// mapped to the store when storeId is set, and orders by display order first.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.Id).ToListAsync();
    }

    /// <summary>
    /// Resources of the one language; a missing resource answers its key, as the host does.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        protected readonly IRepository<LocaleStringResource> _resourceRepository;
        protected readonly ILanguageService _languageService;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService)
        {
            _resourceRepository = resourceRepository;
            _languageService = languageService;
        }

        /// <summary>
        /// With no language given, this uses the first published language by id, or 0 when there is
        /// none. nopCommerce takes the working language of the current customer instead.
        /// </summary>
        protected async Task<int> GetLanguageIdAsync(int? languageId) =>
            languageId ?? (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var languageId = await GetLanguageIdAsync(null);
            var name = resourceKey.Trim().ToLowerInvariant();
            var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == languageId && r.ResourceName == name);
            return resource?.ResourceValue ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key);
            return text != key ? text : Regex.Replace(enumValue.ToString(), "(?<=[a-z0-9])([A-Z])", " $1");
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            // With no language given, only that one language is written. nopCommerce adds or
            // updates the resources for every language.
            var id = await GetLanguageIdAsync(languageId);
            foreach (var (key, value) in resources)
            {
                var name = key.ToLowerInvariant();
                var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == id && r.ResourceName == name);
                if (resource == null)
                {
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    continue;
                }

                resource.ResourceValue = value;
                await _resourceRepository.UpdateAsync(resource);
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            await _resourceRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId) && r.ResourceName.StartsWith(prefix));
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.Select(name => name.ToLowerInvariant()).ToList();
            await _resourceRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId) && names.Contains(r.ResourceName));
        }
    }
}

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>
        /// The values of an enum as a select list, with their localized texts.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
            where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));

            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Newtonsoft.Json;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// The plugin settings per store, their normalisation and the connection check against the Wix site
/// </summary>
public class MigrationSettingsService
{
    #region Fields

    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILocalizationService _localizationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public MigrationSettingsService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _localizationService = localizationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Whether the value is a GUID
    /// </summary>
    public static bool IsGuid(string value) => Guid.TryParse(value, out _);

    /// <summary>
    /// Trims a site id and writes a GUID in its canonical lower-case form
    /// </summary>
    public static string NormalizeSiteId(string siteId)
    {
        var value = siteId?.Trim() ?? string.Empty;
        return Guid.TryParse(value, out var guid) ? guid.ToString() : value;
    }

    /// <summary>
    /// Trims a site URL, adds https:// when it has no scheme and drops the trailing slash; empty stays empty
    /// </summary>
    public static string NormalizeSiteUrl(string siteUrl)
    {
        var value = siteUrl?.Trim() ?? string.Empty;
        if (value.Length == 0)
            return value;

        if (!value.Contains("://", StringComparison.Ordinal))
            value = "https://" + value;

        return value.TrimEnd('/');
    }

    /// <summary>
    /// Trims a URL prefix of spaces and slashes and lower-cases it; an empty prefix gives the default
    /// </summary>
    public static string NormalizePrefix(string value, string defaultPrefix)
    {
        var prefix = value?.Trim().Trim('/').ToLowerInvariant();
        return string.IsNullOrEmpty(prefix) ? defaultPrefix : prefix;
    }

    /// <summary>
    /// Whether the settings hold an API key and a site id
    /// </summary>
    public static bool HasCredentials(WixMigrationSettings settings) =>
        !string.IsNullOrWhiteSpace(settings?.ApiKey) && !string.IsNullOrWhiteSpace(settings.SiteId);

    /// <summary>
    /// Writes the settings as a JSON object: the snapshot a run keeps of the settings it started with
    /// </summary>
    public static string ToOptionsJson(WixMigrationSettings settings) => JsonConvert.SerializeObject(settings);

    /// <summary>
    /// Gets the settings of a run: a copy of the fallback settings overlaid with the run's snapshot
    /// </summary>
    public static WixMigrationSettings FromOptionsJson(string optionsJson, WixMigrationSettings fallback)
    {
        var settings = JsonConvert.DeserializeObject<WixMigrationSettings>(JsonConvert.SerializeObject(fallback));
        if (string.IsNullOrWhiteSpace(optionsJson))
            return settings;

        try
        {
            JsonConvert.PopulateObject(optionsJson, settings);
        }
        catch (JsonException)
        {
            // a snapshot that cannot be read leaves the store settings
        }

        return settings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Loads the settings of a store (0 = all stores)
    /// </summary>
    public virtual Task<WixMigrationSettings> LoadAsync(int storeId = 0) => _settingService.LoadSettingAsync<WixMigrationSettings>(storeId);

    /// <summary>
    /// Saves the settings for all stores
    /// </summary>
    public virtual Task SaveAsync(WixMigrationSettings settings) => _settingService.SaveSettingAsync(settings);

    /// <summary>
    /// Gets the store that a store scope migrates into: the scope itself, or the first store for all stores
    /// </summary>
    public virtual async Task<int> GetTargetStoreIdAsync(int storeScope)
    {
        if (storeScope > 0)
            return storeScope;

        return (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Gets the message that says which credentials are missing
    /// </summary>
    public virtual async Task<string> GetNotConfiguredMessageAsync(WixMigrationSettings settings) =>
        await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.NotConfigured");

    /// <summary>
    /// Reads what the Wix site offers. The Wix readers are resolved here, inside the call that reads Wix.
    /// </summary>
    public virtual Task<WixSiteInfo> GetSiteInfoAsync(WixMigrationSettings settings, CancellationToken cancellationToken) =>
        EngineContext.Current.Resolve<WixSiteReader>().ReadAsync(settings, cancellationToken);

    /// <summary>
    /// Gets the source count, and what keeps a step from running, of each selectable step
    /// </summary>
    public virtual async Task<IList<ConnectionCountModel>> BuildCountsAsync(WixSiteInfo site)
    {
        var counts = new List<ConnectionCountModel>();
        foreach (var stepType in MigrationSteps.GetSelectableSteps())
        {
            counts.Add(new ConnectionCountModel
            {
                StepTypeId = (int)stepType,
                Name = await _localizationService.GetLocalizedEnumAsync(stepType),
                Count = site.Counts.TryGetValue(stepType, out var count) ? count : null,
                Error = site.GetMissingReason(MigrationSteps.GetRequirements(stepType))
            });
        }

        return counts;
    }

    /// <summary>
    /// Checks the connection to the Wix site of the settings; a failure is reported in the result
    /// </summary>
    public virtual async Task<ConnectionInfoModel> CheckConnectionAsync(WixMigrationSettings settings, int storeId, CancellationToken cancellationToken)
    {
        var model = new ConnectionInfoModel
        {
            SiteId = NormalizeSiteId(settings.SiteId),
            TargetStoreName = (await _storeService.GetStoreByIdAsync(storeId))?.Name,
            NopPrimaryCurrencyCode = (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode,
            CheckedOnUtc = DateTime.UtcNow
        };

        if (!HasCredentials(settings))
        {
            model.Error = await GetNotConfiguredMessageAsync(settings);
            return model;
        }

        try
        {
            var site = await GetSiteInfoAsync(settings, cancellationToken);

            model.SiteName = site.SiteName;
            model.SiteUrl = site.SiteUrl;
            model.SiteUrlFilled = string.IsNullOrEmpty(NormalizeSiteUrl(settings.SiteUrl)) && !string.IsNullOrEmpty(site.SiteUrl);
            model.CatalogVersion = site.CatalogVersion.ToString();
            model.CatalogVersionForced = site.CatalogVersionForced;
            model.CurrencyCode = site.CurrencyCode;
            model.CurrencyExistsInNop = !string.IsNullOrEmpty(site.CurrencyCode)
                && await _currencyService.GetCurrencyByCodeAsync(site.CurrencyCode) is not null;
            model.WeightUnit = site.WeightUnit;
            model.WeightUnitSource = site.WeightUnitSource;
            model.Languages = string.Join(", ", site.Languages.Select(language => language.Code));
            model.TimeZone = site.TimeZone;
            model.Locations = site.Locations.Select(location => location.Name).ToList();
            model.Requirements = site.Requirements.Select(item => new ConnectionRequirementModel
            {
                Name = item.Key.ToString(),
                Status = (int)item.Value.Status,
                Text = item.Value.Describe()
            }).ToList();
            model.HasMissingPermissions = site.Requirements.Values.Any(state => state.Status == WixRequirementStatus.PermissionMissing);
            foreach (var stepType in MigrationSteps.GetSelectableSteps())
            {
                var reason = site.GetMissingReason(MigrationSteps.GetRequirements(stepType));
                if (reason is null)
                    continue;

                model.UnavailableSteps.Add(await _localizationService.GetLocalizedEnumAsync(stepType));
                model.UnavailableStepReasons[(int)stepType] = reason;
            }
            model.Counts = await BuildCountsAsync(site);
            model.Warnings = site.Notes.ToList();
            model.Success = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            model.Error = exception.Message;
        }

        return model;
    }

    /// <summary>
    /// Gets the connection check of a store, checking again only when the cached one has been cleared
    /// </summary>
    public virtual Task<ConnectionInfoModel> GetCachedConnectionAsync(WixMigrationSettings settings, int storeId, CancellationToken cancellationToken) =>
        _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(WixMigrationDefaults.ConnectionCacheKey, storeId),
            () => CheckConnectionAsync(settings, storeId, cancellationToken));

    #endregion
}

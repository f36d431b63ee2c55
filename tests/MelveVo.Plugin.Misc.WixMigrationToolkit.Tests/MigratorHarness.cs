using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// Builds a migrator from the host's container as the engine gets it, except that the Wix client and the readers
/// built on it are left empty (the Wix client cannot be constructed here), and a run context as the engine prepares it.
/// </summary>
public sealed class MigratorHarness : IAsyncDisposable
{
    private readonly AsyncServiceScope _scope;

    private MigratorHarness(AsyncServiceScope scope)
    {
        _scope = scope;
    }

    public IServiceProvider Services => _scope.ServiceProvider;

    public MigrationContext Context { get; private set; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<MigratorHarness> CreateAsync(HostFixture host, MigrationStepType stepType, Action<WixMigrationSettings> configure = null)
    {
        var harness = new MigratorHarness(host.CreateScope());
        var provider = harness.Services;
        var settings = await harness.Get<MigrationSettingsService>().LoadAsync();
        configure?.Invoke(settings);
        var storeId = (await harness.Get<IStoreService>().GetAllStoresAsync())[0].Id;
        var run = await harness.Get<MigrationRunService>().CreateRunAsync(storeId, "site", "https://shop.example.com",
            MigrationRunMode.Import, [stepType], MigrationSettingsService.ToOptionsJson(settings), 1);
        var languages = await harness.Get<ILanguageService>().GetAllLanguagesAsync(true);
        harness.Context = new MigrationContext
        {
            Run = run,
            Settings = settings,
            TargetStore = await harness.Get<IStoreService>().GetStoreByIdAsync(storeId),
            Languages = languages,
            DefaultLanguage = languages.FirstOrDefault(),
            PrimaryCurrency = await harness.Get<ICurrencyService>().GetCurrencyByIdAsync(harness.Get<CurrencySettings>().PrimaryStoreCurrencyId)
        };
        harness.Context.SiteCurrency = harness.Context.PrimaryCurrency;
        harness.Context.Step = await harness.Get<MigrationRunService>().GetOrCreateStepAsync(run.Id, stepType);
        harness.Context.Steps[stepType] = harness.Context.Step;
        return harness;
    }

    /// <summary>
    /// The migration services with the Wix client, the paged and site readers and the catalog sources left empty
    /// </summary>
    public MigrationServices CreateServices() => new(Get<AddressHelper>(), Get<MediaSettings>(), Get<ICurrencyService>(), Get<ICustomerService>(),
        Get<ITaxCategoryService>(), Get<IGenericAttributeService>(), Get<ILocalizationService>(), Get<IPictureService>(), Get<IStoreMappingService>(),
        Get<IUrlRecordService>(), Get<MigrationLogService>(), Get<MigrationMapService>(), Get<MigrationRunService>(), Get<MigrationSettingsService>(),
        Get<MigrationStagingService>(), Get<ContentImageService>(), Get<RicosHtmlConverter>(), null, Get<WixFileDownloader>(), null, null, null,
        Get<DimensionHelper>(), Get<SlugHelper>(), Get<WeightHelper>());

    /// <summary>
    /// Builds the migrator on the migration services
    /// </summary>
    public TMigrator Create<TMigrator>() where TMigrator : EntityMigratorBase =>
        ActivatorUtilities.CreateInstance<TMigrator>(Services, CreateServices());

    /// <summary>
    /// Stages a pending row for the step, as the extract would
    /// </summary>
    public async Task<MigrationStaging> StageAsync(WixEntityType entityType, string sourceKey, string json, string parentKey = null, MigrationStepType? stepType = null)
    {
        var row = new MigrationStaging
        {
            RunId = Context.Run.Id,
            StepType = stepType ?? Context.Step.StepType,
            EntityType = entityType,
            SourceKey = sourceKey,
            ParentKey = parentKey,
            Json = json
        };
        await Get<MigrationStagingService>().InsertBatchAsync([row]);
        Context.Step.Status = MigrationStepStatus.Extracted;
        return row;
    }

    /// <summary>
    /// Loads the staged rows of the step
    /// </summary>
    public async Task LoadAsync(EntityMigratorBase migrator)
    {
        await migrator.LoadAsync(Context);
        await migrator.PostLoadAsync(Context);
    }

    public ValueTask DisposeAsync() => _scope.DisposeAsync();
}

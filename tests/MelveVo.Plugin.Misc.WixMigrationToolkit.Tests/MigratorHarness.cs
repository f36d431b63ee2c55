using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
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
/// built on it are left empty or faked (the Wix client cannot be constructed here), and a run context as the engine prepares it.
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
    /// Stands in for Wix: each endpoint, by its name, answers one page of the given items; the positions asked for are kept
    /// </summary>
    public sealed class FakeReader(Dictionary<string, string> items) : WixPagedReader(null)
    {
        public List<(string Endpoint, string Position)> Reads { get; } = [];

        private IList<JsonElement> Items(WixEndpoint endpoint) =>
            items.TryGetValue(endpoint.Name, out var json) ? JsonDocument.Parse(json).RootElement.EnumerateArray().ToList() : [];

        public override Task<IList<JsonElement>> ReadAllAsync(WixMigrationSettings settings, WixEndpoint endpoint, JsonObject body,
            IList<KeyValuePair<string, string>> query, CancellationToken cancellationToken) => Task.FromResult(Items(endpoint));

        public override async IAsyncEnumerable<WixPage> ReadPagesAsync(WixMigrationSettings settings, WixEndpoint endpoint, JsonObject body,
            IList<KeyValuePair<string, string>> query, string position, int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Reads.Add((endpoint.Name, position));
            await Task.Yield();
            yield return new WixPage { Items = Items(endpoint), Cursor = EndPosition };
        }
    }

    /// <summary>Answers every download with the same PNG</summary>
    public sealed class FakeDownloader() : WixFileDownloader(new HttpClient())
    {
        public override Task<(byte[] Bytes, string MimeType, string Error)> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken) =>
            Task.FromResult<(byte[], string, string)>(([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0], "image/png", null));

        /// <summary>The text that every text download (a sitemap) answers with; none when null</summary>
        public string Text { get; set; }

        public override Task<(string text, string error, int status)> GetTextAsync(string url, CancellationToken cancellationToken) =>
            Task.FromResult((Text, Text == null ? url + ": HTTP 404" : null, Text == null ? 404 : 200));
    }

    /// <summary>
    /// The migration services with the Wix client, the site reader and the catalog sources left empty, the given paged reader,
    /// the given settings service if any, and a downloader, for files and content images, that answers every file
    /// </summary>
    public MigrationServices CreateServices(WixPagedReader reader = null, MigrationSettingsService settingsService = null)
    {
        var downloader = new FakeDownloader();
        return new(Get<AddressHelper>(), Get<MediaSettings>(), Get<ICurrencyService>(), Get<ICustomerService>(),
            Get<ITaxCategoryService>(), Get<IGenericAttributeService>(), Get<ILocalizationService>(), Get<IPictureService>(), Get<IStoreMappingService>(),
            Get<IUrlRecordService>(), Get<MigrationLogService>(), Get<MigrationMapService>(), Get<MigrationRunService>(), settingsService ?? Get<MigrationSettingsService>(),
            Get<MigrationStagingService>(), ActivatorUtilities.CreateInstance<ContentImageService>(Services, downloader), Get<RicosHtmlConverter>(), new WixCatalogSourceFactory(null, null), downloader, null, reader, null,
            Get<DimensionHelper>(), Get<SlugHelper>(), Get<WeightHelper>());
    }

    /// <summary>
    /// Builds the migrator on the migration services
    /// </summary>
    public TMigrator Create<TMigrator>(WixPagedReader reader = null) where TMigrator : EntityMigratorBase =>
        ActivatorUtilities.CreateInstance<TMigrator>(Services, CreateServices(reader));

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

/*
 * Bundles the nopCommerce services, media settings, migration services, Wix readers and helpers
 * into one object handed to a step. The constructor copies each of its 25 arguments into a
 * matching get-only property and does nothing else: no validation, no lazy resolution, no
 * disposal.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

using Nop.Core.Domain.Media;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Common;
using Nop.Services.Tax;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Services given to each load step: the nopCommerce services and settings a step uses,
/// plus the migration's own log, map, run, settings and staging services and the Wix readers.
/// </summary>
public class MigrationServices
{
    /// <summary>
    /// Every argument is stored unchecked, so a null one is kept and only fails with a
    /// NullReferenceException when a step first reads that property. Parameter order differs from
    /// property order (siteReader comes after pagedReader here but is assigned before them), so
    /// when adding a dependency add the parameter, the assignment and the property together and
    /// match them by name, not by position.
    /// </summary>
    public MigrationServices(
        AddressHelper addressHelper, MediaSettings mediaSettings,
        ICurrencyService currencyService, ICustomerService customerService, ITaxCategoryService taxCategoryService,
        IGenericAttributeService genericAttributeService, ILocalizationService localizationService, IPictureService pictureService,
        IStoreMappingService storeMappingService, IUrlRecordService urlRecordService,
        MigrationLogService logService, MigrationMapService mapService, MigrationRunService runService,
        MigrationSettingsService settingsService, MigrationStagingService stagingService, ContentImageService contentImageService, RicosHtmlConverter ricosConverter,
        WixCatalogSourceFactory catalogSourceFactory, WixFileDownloader fileDownloader,
        WixRestClient client, WixPagedReader pagedReader, WixSiteReader siteReader, DimensionHelper dimensionHelper, SlugHelper slugHelper , WeightHelper weightHelper)
    {
        AddressHelper = addressHelper;
        // MediaSettings is the one settings object among these dependencies; steps see the
        // instance passed to the constructor through this property rather than loading it
        // themselves.
        MediaSettings = mediaSettings;
        CurrencyService = currencyService;
        CustomerService = customerService;
        TaxCategoryService = taxCategoryService;
        GenericAttributeService = genericAttributeService;
        LocalizationService = localizationService;
        PictureService = pictureService;
        StoreMappingService = storeMappingService;
        UrlRecordService = urlRecordService;
        LogService = logService;
        MapService = mapService;
        RunService = runService;
        SettingsService = settingsService;
        StagingService = stagingService;
        ContentImageService = contentImageService;
        RicosConverter = ricosConverter;
        CatalogSourceFactory = catalogSourceFactory;
        SiteReader = siteReader;
        DimensionHelper = dimensionHelper;
        FileDownloader = fileDownloader;
        Client = client;
        PagedReader = pagedReader;
        SlugHelper = slugHelper;
        WeightHelper = weightHelper;
    }

    /// <summary>
    /// All properties are get-only and set only in the constructor, so a step cannot swap a
    /// dependency on a shared instance; using a different one means building a new
    /// MigrationServices.
    /// </summary>
    public AddressHelper AddressHelper { get; }
    public MediaSettings MediaSettings { get; }
    public ICurrencyService CurrencyService { get; }
    public ICustomerService CustomerService { get; }
    public ITaxCategoryService TaxCategoryService { get; }
    public IGenericAttributeService GenericAttributeService { get; }
    public ILocalizationService LocalizationService { get; }
    public IPictureService PictureService { get; }
    public IStoreMappingService StoreMappingService { get; }
    public IUrlRecordService UrlRecordService { get; }
    public MigrationLogService LogService { get; }
    public MigrationMapService MapService { get; }
    public MigrationRunService RunService { get; }
    public MigrationSettingsService SettingsService { get; }
    public MigrationStagingService StagingService { get; }
    public ContentImageService ContentImageService { get; }
    public RicosHtmlConverter RicosConverter { get; }
    public WixCatalogSourceFactory CatalogSourceFactory { get; }
    public WixSiteReader SiteReader { get; }
    public DimensionHelper DimensionHelper { get; }
    public WixFileDownloader FileDownloader { get; }
    public WixRestClient Client { get; }
    public WixPagedReader PagedReader { get; }
    public SlugHelper SlugHelper { get; }
    public WeightHelper WeightHelper { get; }
}

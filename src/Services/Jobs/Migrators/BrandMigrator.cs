/*
 * Turns Wix brands into nopCommerce vendors or manufacturers, chosen by the configured brand mode,
 * in two phases. Extraction stages nothing in Ignore mode. For V1 catalogs it derives distinct
 * brands from already staged product rows; for other catalog versions it pages brands from the
 * catalog source and stages each as a root row. Loading resolves each staged brand through the map
 * service and reuses the mapped entity, adopts an existing one with the same name, or inserts a
 * new one. It then ensures a slug and saves the map with a content hash and updated date, which
 * ShouldUpdate uses later to skip unchanged brands.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Vendors;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates brands either to vendors or manufacturers based on the configured mode.
/// </summary>
public class BrandMigrator : EntityMigratorBase
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly EmailAccountSettings _emailAccountSettings;
    protected readonly IEmailAccountService _emailAccountService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IManufacturerTemplateService _manufacturerTemplateService;
    protected readonly IVendorService _vendorService;
    protected readonly VendorSettings _vendorSettings;

    public BrandMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        EmailAccountSettings emailAccountSettings,
        IEmailAccountService emailAccountService,
        IManufacturerService manufacturerService,
        IManufacturerTemplateService manufacturerTemplateService,
        IVendorService vendorService,
        VendorSettings vendorSettings) : base(services)
    {
        _catalogSettings = catalogSettings;
        _emailAccountSettings = emailAccountSettings;
        _emailAccountService = emailAccountService;
        _manufacturerService = manufacturerService;
        _manufacturerTemplateService = manufacturerTemplateService;
        _vendorService = vendorService;
        _vendorSettings = vendorSettings;
    }

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Brands;

    /// <summary>
    /// Gets a fixed value of the brand step by its key: an entity name, a key prefix, a JSON field name, a run bag key or a message part
    /// </summary>
    protected static string FixedValue(string key) => key switch
    {
        "vendorEntity" => nameof(Vendor),
        "manufacturerEntity" => nameof(Manufacturer),
        "brandPrefix" => WixMigrationDefaults.BrandKeyPrefix,
        "brandField" => "brand",
        "brandId" or "brandIdField" or "brandCommentField" => "id",
        "brandName" or "brandNameField" => "name",
        "brandSlugField" => "slug",
        "brandUpdatedDateField" => "updatedDate",
        "brandCreatedDateField" => "createdDate",
        "brandsPagingField" => "brands",
        "defaultPageSizeOptions" => "6, 3, 9",
        "vendorEmail" => "brand-vendor-email",
        "emailFallbackCode" => "brand-vendor-email-message",
        "vendorEmailLocal" => "vendor@",
        "emailFallback" => "Vendors created from Wix brands get the e-mail address ",
        "emailFallbackSuffix" => "; change it in the vendor details if needed.",
        "brandCommentFallback" => "Migrated from a Wix brand named on the products.",
        "brandCommentPrefix" => "Migrated from the Wix brand ",
        "brandCommentSuffix" => ".",
        _ => key
    };

    /// <summary>
    /// Resolves the email used for created vendors, defaulting to the store sender account.
    /// </summary>
    protected async Task<string> GetVendorEmailAsync(MigrationContext context)
    {
        // The factory runs inside context.GetOrAddAsync under a fixed key, so the account lookup
        // and the warning below are tied to that key rather than repeated for each vendor built in
        // the loop.
        return await context.GetOrAddAsync(FixedValue("vendorEmail"), async () =>
        {
            // Tries the configured default account first, then the first account of all; when
            // neither exists, account stays null.
            var account = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

            var email = account?.Email;
            // A missing or blank address becomes "vendor@" joined to the placeholder domain.
            if (string.IsNullOrWhiteSpace(email))
                email = FixedValue("vendorEmailLocal") + WixMigrationDefaults.PlaceholderEmailDomain;

            // The warning is raised whichever address was picked, since every vendor created from
            // a brand gets this same address.
            await WarnOnceAsync(context, FixedValue("emailFallbackCode"), FixedValue("emailFallback") + email + FixedValue("emailFallbackSuffix"));
            return email;
        });
    }

    /// <summary>
    /// Builds the key used to deduplicate brands and to find their map entries. The Wix id wins, so
    /// {"id":"abc"} gives the prefix with "abc" whatever the name. Without an id, the single-line
    /// name is slugified, so {"name":"Acme Co"} gives the prefix with the slug of "Acme Co". It
    /// returns null for a missing or non-object brand, or for one with neither id nor name.
    /// </summary>
    public static async Task<string?> GetBrandKeyAsync(SlugHelper slugHelper, JsonElement? brand)
    {
        // The pattern checks both that the nullable has a value and that it is a JSON object.
        if (brand is not { ValueKind: JsonValueKind.Object } value)
            return null;

        var id = WixJson.Str(value, FixedValue("brandId"));
        if (!string.IsNullOrEmpty(id))
            return WixKey.For(FixedValue("brandPrefix"), id);

        // The name is normalised before the emptiness check, so the slug comes from the same text
        // that ExtractV1BrandsAsync stores as the brand name.
        var name = HtmlHelper.SingleLine(WixJson.Str(value, FixedValue("brandName")));
        if (string.IsNullOrEmpty(name))
            return null;

        var slug = await slugHelper.ToSlugAsync(name);
        return WixKey.For(FixedValue("brandPrefix"), slug);
    }

    /// <summary>
    /// Derives distinct brands from product payloads for V1 catalogs.
    /// </summary>
    protected async Task<int> ExtractV1BrandsAsync(MigrationContext context)
    {
        // Case-insensitive keys merge brands that differ only in letter case. Sorted order gives
        // stable positions across runs, and because of the ContainsKey check below, the first name
        // seen for a key is kept.
        var brands = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The batch cursor: each read asks for product rows after this Id, 1000 at a time.
        var lastId = 0;

        while (true)
        {
            await CheckRequestsAsync(context);
            // Reads the Products step's staging, so product extraction must have run earlier in
            // the same run for any brands to be found.
            var rows = await _services.StagingService.GetBatchAsync(context.Run.Id, MigrationStepType.Products, new[] { WixEntityType.Product }, lastId, 1000);
            // An empty batch ends the scan.
            if (!rows.Any())
                break;

            foreach (var row in rows)
            {
                // Products without a brand property give a null key below and are skipped.
                var brand = WixJson.Get(WixJson.Parse(row.Json), FixedValue("brandField"));
                var key = await GetBrandKeyAsync(_services.SlugHelper, brand);
                if (!string.IsNullOrEmpty(key) && !brands.ContainsKey(key))
                    brands[key] = HtmlHelper.SingleLine(brand is { } b ? WixJson.Str(b, FixedValue("brandName")) : null);
            }

            // The next batch starts after the last row of this one.
            lastId = rows.Last().Id;
        }

        // Earlier brand rows of this run are deleted before the insert, so a repeated extraction
        // replaces the staged brands instead of adding duplicates.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, MigrationStepType.Brands);

        // Positions follow the sorted key order, starting at 0.
        var position = 0;
        // Each derived brand is staged with a null id, its name, and the slug taken back out of
        // the key. Because the id is null, LoadBrandAsync gives these brands the fallback admin
        // comment.
        var stagings = brands.Select(pair => NewRow(context, WixEntityType.Brand, pair.Key, null!, position++, new JsonObject
        {
            [FixedValue("brandIdField")] = null,
            [FixedValue("brandNameField")] = pair.Value,
            [FixedValue("brandSlugField")] = WixKey.Id(pair.Key)
        }.ToJsonString())).ToList();

        await _services.StagingService.InsertBatchAsync(stagings);
        // Reports the number of distinct brand keys.
        return brands.Count;
    }

    /// <summary>
    /// Creates or updates a vendor, or a manufacturer, for each staged brand root.
    /// </summary>
    protected async Task<LoadResult> LoadBrandAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // Falls back to the source key when the name is missing, and cuts the result to 400
        // characters.
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, FixedValue("brandNameField"))) ?? row.SourceKey, 400);
        // V1 rows carry a slug; rows without one get a slug derived from the name.
        var slug = WixJson.Str(json, FixedValue("brandSlugField")) ?? await _services.SlugHelper.ToSlugAsync(name);
        // Hash of the raw staged JSON, so any change in the payload yields a different hash for
        // ShouldUpdate and the map.
        var hash = MigrationMapService.GetContentHash(row.Json);
        var updatedAt = WixJson.Date(json, FixedValue("brandUpdatedDateField"));

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        // For example, id "abc" gives "Migrated from the Wix brand abc."; rows with no id get the
        // fallback text. The comment is only written onto newly created vendors.
        var comment = string.IsNullOrEmpty(WixJson.Str(json, FixedValue("brandCommentField")))
            ? FixedValue("brandCommentFallback")
            : FixedValue("brandCommentPrefix") + WixJson.Str(json, FixedValue("brandCommentField")) + FixedValue("brandCommentSuffix");

        // Every mode other than Vendor falls through to the manufacturer block below.
        if (settings.BrandMode == BrandMode.Vendor)
        {
            // A map is reused only when it points to a vendor; a map pointing to a manufacturer is
            // ignored, and a vendor is searched for or created.
            var vendor = map?.NopEntityName == FixedValue("vendorEntity") ? await _vendorService.GetVendorByIdAsync(map.NopEntityId) : null;
            // A soft-deleted vendor counts as missing, so a same-named vendor is adopted or a new
            // one inserted.
            if (vendor?.Deleted == true)
                vendor = null;

            // Skips only when the mapped vendor still exists and ShouldUpdate declines the row.
            if (vendor is not null && !ShouldUpdate(context, map, updatedAt, hash))
                return LoadResult.Skipped(null, vendor.Id);

            // True when no map exists; otherwise the stored flag is kept. Only vendors carrying
            // this flag get renamed below.
            var createdByPlugin = map?.CreatedByPlugin ?? true;
            var isNew = false;

            if (vendor is null)
            {
                var existing = await _vendorService.GetAllVendorsAsync(name, string.Empty, pageIndex: 0, pageSize: int.MaxValue, showHidden: true);
                // Only an exact, case-insensitive name match is adopted; hidden vendors are
                // included by showHidden.
                vendor = existing.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (vendor is not null)
                {
                    // An adopted vendor is marked as not created by the plugin, so later runs
                    // never rename it.
                    createdByPlugin = false;
                }
                else
                {
                    isNew = true;
                    createdByPlugin = true;
                    // New vendors get page size 6 and the vendor settings' page size options, or
                    // "6, 3, 9" when those are empty.
                    vendor = new Vendor
                    {
                        Name = name,
                        Email = await GetVendorEmailAsync(context),
                        Description = string.Empty,
                        AdminComment = comment,
                        Active = true,
                        MetaTitle = name,
                        PageSize = 6,
                        AllowCustomersToSelectPageSize = true,
                        PageSizeOptions = string.IsNullOrEmpty(_vendorSettings.DefaultVendorPageSizeOptions) ? FixedValue("defaultPageSizeOptions") : _vendorSettings.DefaultVendorPageSizeOptions
                    };
                    await _vendorService.InsertVendorAsync(vendor);
                }
            }
            else if (createdByPlugin && !string.Equals(vendor.Name, name, StringComparison.Ordinal))
            {
                // Renames only when the names differ by ordinal comparison, so a change of case
                // alone also triggers an update.
                vendor.Name = name;
                await _vendorService.UpdateVendorAsync(vendor);
            }

            // An existing active slug for the default language is kept; a slug is added only for
            // new vendors or vendors that have none.
            if (isNew || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(vendor.Id, FixedValue("vendorEntity"), 0)))
                await _services.SlugHelper.EnsureSlugAsync(vendor, slug, name);

            // The map is saved on every path that does not skip, recording the run, the ownership
            // flag, the slug, the date and the hash.
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Brand, row.SourceKey, FixedValue("vendorEntity"), vendor.Id,
                context.Run.Id, createdByPlugin, slug, 0, updatedAt, hash);

            // Adopting an unmapped vendor also counts as Inserted; only a vendor that was already
            // mapped counts as Updated.
            return isNew ? LoadResult.Inserted(vendor.Id) : map is null ? LoadResult.Inserted(vendor.Id) : LoadResult.Updated(vendor.Id);
        }

        {
            // Mirrors the vendor branch, reusing a map only when it points to a manufacturer.
            var manufacturer = map?.NopEntityName == FixedValue("manufacturerEntity") ? await _manufacturerService.GetManufacturerByIdAsync(map.NopEntityId) : null;
            if (manufacturer?.Deleted == true)
                manufacturer = null;

            if (manufacturer is not null && !ShouldUpdate(context, map, updatedAt, hash))
                return LoadResult.Skipped(null, manufacturer.Id);

            var created = map?.CreatedByPlugin ?? true;
            var inserted = false;

            if (manufacturer is null)
            {
                var existing = await _manufacturerService.GetAllManufacturersAsync(name, pageIndex: 0, pageSize: int.MaxValue, showHidden: true);
                // As with vendors, only an exact case-insensitive name match is adopted, and the
                // adopted manufacturer is not renamed later.
                manufacturer = existing.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (manufacturer is not null)
                {
                    created = false;
                }
                else
                {
                    inserted = true;
                    created = true;
                    // Uses the first manufacturer template, or 0 if there is none. Page size comes
                    // from catalog settings, or 6 when that is not positive. CreatedOnUtc takes
                    // the Wix createdDate, or now.
                    manufacturer = new Manufacturer
                    {
                        Name = name,
                        Description = string.Empty,
                        MetaTitle = name,
                        ManufacturerTemplateId = (await _manufacturerTemplateService.GetAllManufacturerTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                        PageSize = _catalogSettings.DefaultManufacturerPageSize > 0 ? _catalogSettings.DefaultManufacturerPageSize : 6,
                        AllowCustomersToSelectPageSize = true,
                        PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultManufacturerPageSizeOptions) ? FixedValue("defaultPageSizeOptions") : _catalogSettings.DefaultManufacturerPageSizeOptions,
                        Published = true,
                        LimitedToStores = settings.LimitToTargetStore,
                        CreatedOnUtc = WixJson.Date(json, FixedValue("brandCreatedDateField")) ?? DateTime.UtcNow,
                        UpdatedOnUtc = DateTime.UtcNow
                    };

                    await _manufacturerService.InsertManufacturerAsync(manufacturer);
                    // Runs after the insert, once the manufacturer has an Id; only new
                    // manufacturers get a store mapping here.
                    await SaveStoreMappingAsync(context, manufacturer);
                }
            }
            else if (created && !string.Equals(manufacturer.Name, name, StringComparison.Ordinal))
            {
                manufacturer.Name = name;
                // The timestamp is bumped only when a rename is written.
                manufacturer.UpdatedOnUtc = DateTime.UtcNow;
                await _manufacturerService.UpdateManufacturerAsync(manufacturer);
            }

            if (inserted || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(manufacturer.Id, FixedValue("manufacturerEntity"), 0)))
                await _services.SlugHelper.EnsureSlugAsync(manufacturer, slug, name);

            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Brand, row.SourceKey, FixedValue("manufacturerEntity"), manufacturer.Id,
                context.Run.Id, created, slug, 0, updatedAt, hash);

            // Same outcome rule as vendors: new or unmapped gives Inserted, otherwise Updated.
            return inserted || map is null ? LoadResult.Inserted(manufacturer.Id) : LoadResult.Updated(manufacturer.Id);
        }
    }

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // Ignore mode still begins and ends the extract, reporting zero brands.
        if (context.Settings.BrandMode == BrandMode.Ignore)
        {
            await EndExtractAsync(context, 0);
            return;
        }

        var source = RequireCatalog(context);
        // V1 catalogs derive brands from staged products instead of reading a brand endpoint.
        if (source.Version == WixCatalogVersion.V1)
        {
            await EndExtractAsync(context, await ExtractV1BrandsAsync(context));
            return;
        }

        var catalogContext = GetCatalogContext(context);
        // Pages brands from the catalog source up to the endpoint's maximum limit, staging each as
        // a root row keyed by the prefix and its Wix id.
        var brands = await ExtractPagedAsync(context, FixedValue("brandsPagingField"), WixEndpoints.BrandsV3.MaxLimit,
            (cursor, pageSize) => source.ReadBrandPagesAsync(catalogContext, cursor, pageSize, context.CancellationToken),
            (brand, position) => RootRow(context, WixEntityType.Brand, WixKey.For(FixedValue("brandPrefix"), WixJson.Str(brand, FixedValue("brandIdField"))), position, brand));

        await EndExtractAsync(context, brands);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Loads brand root rows in batches of the default size, each one through LoadBrandAsync.
        await LoadRootsAsync(context, new[] { WixEntityType.Brand }, WixMigrationDefaults.LoadBatchDefault, null, async (row, json) => await LoadBrandAsync(context, row, json));
    }
}

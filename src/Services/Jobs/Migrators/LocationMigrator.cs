/*
 * Copies Wix inventory locations into nopCommerce warehouses in two phases. ExtractAsync runs only
 * for catalog v3: it pages through the locations endpoint with address info requested and stages
 * one root row for each inventory location that is not deleted, keyed with a "loc" prefix.
 * LoadAsync passes the staged rows in batches to LoadLocationAsync. That method finds an existing
 * warehouse through the saved mapping or, optionally, by name, then inserts or updates the
 * warehouse and its address and saves the mapping. The warehouse id of the primary location is
 * written to the context bag under a shared key.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Shipping;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates inventory locations into warehouses.
/// </summary>
public class LocationMigrator : EntityMigratorBase
{
    protected readonly IAddressService _addressService;
    protected readonly IWarehouseService _warehouseService;

    public LocationMigrator(MigrationServices services, IAddressService addressService, IWarehouseService warehouseService) : base(services)
    {
        _addressService = addressService;
        _warehouseService = warehouseService;
    }

    /// <summary>
    /// Returns Skipped when a mapped warehouse exists and ShouldUpdate declines. Otherwise it
    /// returns Inserted when no mapping existed before, even if a warehouse was reused by name
    /// match, and Updated when a mapping existed.
    /// </summary>
    protected async Task<LoadResult> LoadLocationAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var newHash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var warehouse = map == null ? null : await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId);
        var isDefault = WixJson.Bool(json, "isPrimary", false);
        // The default is recorded before the skip check, so an unchanged primary location still
        // sets the bag value.
        if (warehouse != null && isDefault)
            context.Bag[WixMigrationDefaults.BagDefaultWarehouseId] = warehouse.Id;
        if (warehouse != null && !ShouldUpdate(context, map, WixJson.Date(json, "_updatedDate"), newHash))
            return LoadResult.Skipped(id: warehouse.Id);

        // A missing Wix name falls back to the source key, and the result is cut to 400
        // characters.
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, "name")) ?? row.SourceKey, 400);
        // With no mapping, ownership defaults to true. A stored mapping keeps the flag from an
        // earlier run.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (warehouse == null && settings.MatchExistingWarehousesByName)
        {
            var existing = await _warehouseService.GetAllWarehousesAsync();
            // Both names are trimmed and compared case-insensitively. When several warehouses
            // share a name, the first one returned wins.
            warehouse = existing.FirstOrDefault(item => string.Equals(item.Name?.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));
            // A warehouse reused by name with no mapping is marked as not created by the plugin,
            // so its data is never overwritten.
            if (warehouse != null && map == null)
                createdByPlugin = false;
        }

        // For example, "Migrated from Wix. Identifier=…. Default=True. Address=a, b". ". Type=…"
        // is appended only when the type is non-empty.
        var comment = $"Migrated from Wix. Identifier={WixKey.Id(row.SourceKey)}. Default={isDefault}. Address={string.Join(", ", WixJson.Strings(json, "address.formatted"))}" +
            (string.IsNullOrEmpty(WixJson.Str(json, "type")) ? string.Empty : ". Type=" + WixJson.Str(json, "type"));
        var address = await _services.AddressHelper.BuildAsync(WixJson.Get(json, "address") ?? default, null,
            WixJson.Str(json, "email"), null, (key, message) => WarnOnceAsync(context, key, message));
        // Contact names are cleared. The location's own phone fills in only when the builder
        // produced no phone number.
        address.FirstName = null;
        address.LastName = null;
        address.PhoneNumber ??= CommonHelper.EnsureMaximumLength(WixJson.Str(json, "phone"), 1000);

        LoadResult result;
        if (warehouse == null)
        {
            await _addressService.InsertAddressAsync(address);
            warehouse = new Warehouse
            {
                Name = name,
                AdminComment = comment,
                AddressId = address.Id
            };
            await _warehouseService.InsertWarehouseAsync(warehouse);
            result = LoadResult.Inserted(warehouse.Id);
        }
        else
        {
            // Warehouses the plugin does not own are left unchanged, but they are still mapped and
            // reported.
            if (createdByPlugin)
            {
                warehouse.Name = name;
                warehouse.AdminComment = comment;

                var existingAddress = await _addressService.GetAddressByIdAsync(warehouse.AddressId);
                // If the linked address no longer exists, the newly built one is inserted and
                // linked. Otherwise its fields are copied onto the existing record, which keeps
                // its id, and the built address is never inserted.
                if (existingAddress == null)
                {
                    await _addressService.InsertAddressAsync(address);
                    warehouse.AddressId = address.Id;
                }
                else
                {
                    existingAddress.Email = address.Email;
                    existingAddress.CountryId = address.CountryId;
                    existingAddress.StateProvinceId = address.StateProvinceId;
                    existingAddress.City = address.City;
                    existingAddress.Address1 = address.Address1;
                    existingAddress.Address2 = address.Address2;
                    existingAddress.ZipPostalCode = address.ZipPostalCode;
                    existingAddress.PhoneNumber = address.PhoneNumber;
                    await _addressService.UpdateAddressAsync(existingAddress);
                }

                await _warehouseService.UpdateWarehouseAsync(warehouse);
            }
            result = map == null ? LoadResult.Inserted(warehouse.Id) : LoadResult.Updated(warehouse.Id);
        }
        // This second assignment covers warehouses that were just inserted or found by name.
        if (isDefault) context.Bag[WixMigrationDefaults.BagDefaultWarehouseId] = warehouse.Id;
        // The mapping stores the name, the primary flag and the pickup flag next to the warehouse
        // id.
        var enriched = new JsonObject
        {
            ["name"] = WixJson.Str(json, "name"),
            ["isPrimary"] = isDefault,
            [WixProperty.PickupEnabled] = WixJson.Bool(json, WixProperty.PickupEnabled)
        };
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Location, row.SourceKey, WixMigrationDefaults.NopTypeWarehouse,
            warehouse.Id, context.Run.Id, createdByPlugin, WixJson.Str(json, "name"), 0, WixJson.Date(json, "_updatedDate"),
            newHash, enriched.ToJsonString());
        return result;
    }

    #region Methods

    /// <summary>
    /// Extracts the inventory locations from the source.
    /// </summary>
    /// <param name="context">The context for the migration.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Other catalog versions log a message and end the extract with a count of zero.
        if (context.CatalogVersion != WixCatalogVersion.V3)
        {
            await LogAsync(context, MigrationLogLevel.Info, "Inventory locations are represented by stores in the Wix catalog v1 API; skipped.");
            await EndExtractAsync(context, 0);
            return;
        }
        // The selector returns an empty list for deleted or non-inventory locations, so those
        // produce no staging rows.
        var count = await ExtractPagedAsync(context, WixEndpoints.Locations, null,
            (location, position) => !WixJson.Bool(location, "isDeleted", false) && WixSiteReader.IsInventoryLocation(location)
                ? RootRow(context, WixEntityType.Location, WixKey.For("loc", WixJson.Str(location, "id")), position, location)
                : new List<MigrationStaging>(),
            query: [new KeyValuePair<string, string>("fields", "ADDRESS_INFO")]);
        await EndExtractAsync(context, count);
    }

    /// <summary>
    /// Loads the staged inventory locations.
    /// </summary>
    /// <param name="context">The context for the migration.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override async Task LoadAsync(MigrationContext context)
    {
        // Only Location rows are loaded, in batches of the default load size, and each row is
        // handled by LoadLocationAsync.
        await LoadRootsAsync(context, [WixEntityType.Location], WixMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadLocationAsync(context, row, json));
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the migration step type.
    /// </summary>
    public override MigrationStepType StepType => MigrationStepType.Locations;

    #endregion
}

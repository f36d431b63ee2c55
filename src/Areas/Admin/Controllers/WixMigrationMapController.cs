/*
 * Serves the admin pages that list, delete and export the rows linking migrated WIX records to
 * their nopCommerce entities, all behind the plugin-management permission. List builds the filter
 * model and view. The grid then posts that model to MapList, and Export posts it too; both go
 * through SearchAsync, which turns zero or negative filter values into "no filter". Each grid row
 * gets an edit link from GetNopEditUrl. Export writes every matching row as CSV, passing text
 * through FormatCsvField.
 */
#nullable enable
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Security;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

/// <summary>Admin controller for the WIX-to-nopCommerce migration ID map.</summary>
public class WixMigrationMapController : BaseAdminController
{
    /// <summary>
    /// Injected services, set once in the constructor and only read afterwards.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationSettingsService _settingsService;

    public WixMigrationMapController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        MigrationMapService mapService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _mapService = mapService;
        _settingsService = settingsService;
    }

    /// <summary>Returns an admin URL to open the current nopCommerce entity, or null when the map has no admin route.</summary>
    protected string? GetNopEditUrl(MigrationMap map)
    {
        // Picks the admin route from the mapped nopCommerce entity name. A Picture row gets a
        // route only when it has a parent id, because it opens the parent product's page; without
        // a parent it falls through to null and the grid shows no link.
        var path = map.NopEntityName switch
        {
            nameof(Nop.Core.Domain.Catalog.Product) => "Admin/Product/Edit",
            nameof(Nop.Core.Domain.Catalog.Category) => "Admin/Category/Edit",
            nameof(Nop.Core.Domain.Catalog.Manufacturer) => "Admin/Manufacturer/Edit",
            nameof(Nop.Core.Domain.Vendors.Vendor) => "Admin/Vendor/Edit",
            "ProductVariantAttribute" => "Admin/ProductAttribute/ProductAttributeMappingEdit",
            "ProductVariantAttributeValue" => "Admin/ProductAttribute/ProductAttributeValueEdit",
            nameof(Nop.Core.Domain.Customers.Customer) => "Admin/Customer/Edit",
            nameof(Nop.Core.Domain.Common.Address) => "Admin/Customer/AddressEdit",
            nameof(Nop.Core.Domain.Customers.CustomerRole) => "Admin/CustomerRole/Edit",
            nameof(Nop.Core.Domain.Orders.Order) => "Admin/Order/Edit",
            nameof(Nop.Core.Domain.Media.Picture) when map.ParentNopEntityId > 0 => "Admin/Product/Edit",
            nameof(Nop.Core.Domain.Discounts.Discount) => "Admin/Discount/Edit",
            nameof(Nop.Core.Domain.Blogs.BlogPost) => "Admin/Blog/BlogPostEdit",
            nameof(Nop.Core.Domain.News.NewsItem) => "Admin/News/NewsItemEdit",
            _ => null
        };

        if (path is null)
            return null;

        // Variants, addresses, line items and product media open their parent's edit page when a
        // parent id is recorded. For example, an OrderLineItem row with ParentNopEntityId 12 links
        // to Admin/Order/Edit/12. Otherwise the row's own NopEntityId is used.
        var entityId = map.EntityType is WixEntityType.ProductVariant or WixEntityType.CustomerAddress or WixEntityType.OrderLineItem or WixEntityType.ProductMedia
            && map.ParentNopEntityId > 0
                ? map.ParentNopEntityId
                : map.NopEntityId;

        // The attribute-mapping route takes the product id as a query string rather than a path
        // segment. So a ProductVariantAttribute row with parent 5 becomes
        // ~/Admin/ProductAttribute/ProductAttributeMappingEdit?productId=5, and the computed
        // entityId is not used for it.
        return map.NopEntityName == "ProductVariantAttribute"
            ? Url.Content($"~/{path}?productId={map.ParentNopEntityId}")
            : Url.Content($"~/{path}/{entityId}");
    }

    /// <summary>Loads the requested page of map rows using the admin filter controls.</summary>
    protected async Task<IPagedList<MigrationMap>> SearchAsync(MapSearchModel searchModel, int pageIndex, int pageSize)
    {
        // Store and entity type ids of 0 or below mean "all" and become null. That matches the "0"
        // value of the All options added in List. RunId is likewise passed only when positive.
        return await _mapService.SearchAsync(
            searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            searchModel.EntityTypeId <= 0 ? null : searchModel.EntityTypeId,
            searchModel.RunId > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            pageIndex,
            pageSize);
    }

    /// <summary>Displays the migration map list and prepares the search filter options.</summary>
    /// <param name="runId">Optional run id used to open the map filtered for a specific migration run.</param>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Search.All");

        // A missing, zero or negative runId leaves the run filter empty. A positive one preselects
        // that run, such as when the map is opened for one migration run.
        var searchModel = new MapSearchModel { RunId = runId > 0 ? runId : null };
        searchModel.SetGridPageSize();
        // The entity type dropdown is built from all WixEntityType values; Product only supplies
        // the enum type. Its items are copied into new SelectListItem objects with text and value
        // only.
        searchModel.AvailableEntityTypes = (await WixEntityType.Product.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
        // The All entry is inserted at index 0 with value "0" so it shows first. SearchAsync reads
        // that value as no filter.
        searchModel.AvailableEntityTypes.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        searchModel.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(store.Name, store.Id.ToString()));

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationMap/List.cshtml", searchModel);
    }

    /// <summary>Returns migration map rows as JSON for the searchable administration grid.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(MapSearchModel searchModel)
    {
        // The grid's Page is 1-based while the service takes a 0-based index, so page 1 requests
        // index 0.
        var maps = await SearchAsync(searchModel, searchModel.Page - 1, searchModel.PageSize);
        // Store names are looked up once into a dictionary rather than once per row. A row whose
        // store id has no match gets a null StoreName from GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Each row is projected asynchronously. This adds the localized entity type name, the edit
        // link and UpdatedOnUtc converted from UTC to the current user's time.
        var model = await new MapListModel().PrepareToGridAsync(searchModel, maps, () => maps.SelectAwait(async map => new MapModel
        {
            Id = map.Id,
            EntityTypeId = map.EntityTypeId,
            EntityType = await _localizationService.GetLocalizedEnumAsync(map.EntityType),
            SourceKey = map.SourceKey,
            Slug = map.Slug,
            SourcePath = map.SourcePath,
            NopEntityName = map.NopEntityName,
            NopEntityId = map.NopEntityId,
            NopEditUrl = GetNopEditUrl(map),
            CreatedByPlugin = map.CreatedByPlugin,
            StoreName = stores.GetValueOrDefault(map.StoreId),
            RunId = map.RunId,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(map.UpdatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    /// <summary>Deletes a single map row and returns an admin grid acknowledgement.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id is ignored. The grid still receives Result true, so deleting a row that is
        // already gone does not show an error.
        var map = await _mapService.GetByIdAsync(id);
        if (map is not null)
            await _mapService.DeleteAsync(map);

        return Json(new { Result = true });
    }

    /// <summary>Deletes selected map rows and returns an admin grid acknowledgement.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int>? selectedIds)
    {
        // A null or empty selection returns 204 with no body and never calls the service.
        if (selectedIds is null || !selectedIds.Any())
            return NoContent();

        await _mapService.DeleteAsync(selectedIds.ToArray());
        return Json(new { Result = true });
    }

    /// <summary>Exports the matching migration map rows as an encoded CSV download.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Export(MapSearchModel searchModel)
    {
        // Page index 0 with int.MaxValue as page size asks for every row that matches the filter
        // in one page, so the export is not limited to the grid's current page.
        var maps = await SearchAsync(searchModel, 0, int.MaxValue);
        var builder = new StringBuilder();
        // The header's column order must stay in step with the values joined for each row below.
        builder.AppendLine("Id,StoreId,EntityType,SourceKey,Slug,SourcePath,NopEntityName,NopEntityId,ParentNopEntityId,CreatedByPlugin,RunId,SourceModifiedUtc,UpdatedOnUtc,ExtraJson");

        foreach (var map in maps)
        {
            // Numbers use the invariant culture so ids never gain culture-specific digit grouping,
            // and the boolean is written in lower case. Dates use a fixed yyyy-MM-dd HH:mm:ss
            // pattern and stay in UTC. A missing SourceModifiedUtc becomes an empty field.
            builder.AppendLine(string.Join(",",
                map.Id.ToString(CultureInfo.InvariantCulture),
                map.StoreId.ToString(CultureInfo.InvariantCulture),
                FormatCsvField(map.EntityType.ToString()),
                FormatCsvField(map.SourceKey),
                FormatCsvField(map.Slug),
                FormatCsvField(map.SourcePath),
                FormatCsvField(map.NopEntityName),
                map.NopEntityId.ToString(CultureInfo.InvariantCulture),
                map.ParentNopEntityId.ToString(CultureInfo.InvariantCulture),
                map.CreatedByPlugin ? "true" : "false",
                map.RunId.ToString(CultureInfo.InvariantCulture),
                FormatCsvField(map.SourceModifiedUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                FormatCsvField(map.UpdatedOnUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                FormatCsvField(map.ExtraJson)));
        }

        // The UTF-8 byte order mark is put before the text so spreadsheet programs read the file
        // as UTF-8 and not as a local code page.
        var csv = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(builder.ToString())).ToArray();
        return File(csv, "text/csv", "wix-map.csv");
    }

    /// <summary>Formats text for safe CSV output by preserving delimiters and preventing spreadsheet formulas from executing.</summary>
    internal static string FormatCsvField(string? value)
    {
        // Null gives an empty, unquoted field, while an empty string gives "" (two quotes).
        if (value is null)
            return string.Empty;

        // Text starting with =, +, -, @, a tab or a carriage return could be read as a formula by
        // a spreadsheet, so it gets a leading apostrophe.
        var needsSafetyPrefix = value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r';
        // Every non-null value is wrapped in quotes and inner quotes are doubled, so commas and
        // line breaks stay inside the field. For example, =SUM(A1) becomes "'=SUM(A1)" and a"b
        // becomes "a""b".
        return $"\"{(needsSafetyPrefix ? "'" + value : value).Replace("\"", "\"\"")}\"";
    }
}

/*
 * Backs the admin pages that manage path redirects: a searchable list, a path tester, and create,
 * edit and delete forms, all behind the plugin-management permission. List builds the filters and
 * the grid posts to RedirectList. Both the grid rows and the edit form are filled by
 * PrepareRedirectModelAsync, which needs a store id-to-name map built by its caller. The create
 * and edit posts copy the form onto the entity through UpdateRedirect, persist it through
 * MigrationRedirectService and return to the list with a notification. An id that no longer exists
 * also leads back to the list. TestPath asks the same service how a typed path would be resolved.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin controller for the redirects from the old Wix paths
/// </summary>
public class WixMigrationRedirectController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationSettingsService _settingsService;

    #endregion

    #region Ctor

    public WixMigrationRedirectController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        MigrationRedirectService redirectService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _redirectService = redirectService;
        _settingsService = settingsService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets a redirect resource of the plugin
    /// </summary>
    protected async Task<string> ResourceAsync(string name)
    {
        return await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Redirects." + name);
    }

    /// <summary>
    /// Gets the store a store filter points at: the chosen store, or the current one for all stores
    /// </summary>
    protected async Task<int> GetStoreIdAsync(int storeId)
    {
        // A store filter of 0 means all stores and is mapped to the current store, because
        // settings and path lookups need a concrete store. A filter of 3 stays 3.
        return storeId > 0 ? storeId : (await _storeContext.GetCurrentStoreAsync()).Id;
    }

    /// <summary>
    /// Fills the display fields of a redirect model from its entity; the redirect follows its nopCommerce entity
    /// (its target is resolved live) when it has one
    /// </summary>
    protected async Task<RedirectModel> PrepareRedirectModelAsync(RedirectModel model, MigrationRedirect redirect, IReadOnlyDictionary<int, string> stores)
    {
        model.Id = redirect.Id;
        model.StoreId = redirect.StoreId;
        // A store id missing from the map, such as that of a deleted store, gives a null name
        // rather than an error.
        model.StoreName = stores.GetValueOrDefault(redirect.StoreId);
        model.SourcePath = redirect.SourcePath;
        model.TargetUrl = redirect.TargetUrl;
        model.KindId = redirect.KindId;
        model.Kind = await _localizationService.GetLocalizedEnumAsync(redirect.Kind);
        model.NopEntityName = redirect.NopEntityName;
        model.NopEntityId = redirect.NopEntityId;
        // Following needs both an entity id above 0 and an entity name. A row with id 12 but no
        // name is shown as not following and uses only its stored target.
        model.FollowEntity = redirect.NopEntityId > 0 && !string.IsNullOrEmpty(redirect.NopEntityName);
        // For a followed entity the path is looked up now through the redirect service, so the
        // form can show where the redirect leads at present next to the stored TargetUrl.
        model.CurrentTarget = model.FollowEntity
            ? await _redirectService.GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId)
            : null;
        model.StatusCode = redirect.StatusCode;
        model.IsActive = redirect.IsActive;
        model.MatchPrefix = redirect.MatchPrefix;
        model.HitCount = redirect.HitCount;
        model.LastHit = redirect.LastHitUtc.HasValue
            ? await _dateTimeHelper.ConvertToUserTimeAsync(redirect.LastHitUtc.Value, DateTimeKind.Utc)
            : null;
        model.RunId = redirect.RunId;
        model.CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(redirect.CreatedOnUtc, DateTimeKind.Utc);

        return model;
    }

    /// <summary>
    /// Fills the store and status code lists of the edit form
    /// </summary>
    protected async Task PrepareEditListsAsync(RedirectModel model)
    {
        // Both lists are cleared first because the same model is filled again when an invalid form
        // is redisplayed; without the clear every item would appear twice.
        model.AvailableStores.Clear();
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        //0 leaves the status code to the plugin settings
        model.AvailableStatusCodes.Clear();
        model.AvailableStatusCodes.Add(new SelectListItem(await ResourceAsync("StatusCode.Default"), "0"));
        model.AvailableStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.301"), "301"));
        model.AvailableStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugins.Misc.WixMigrationToolkit.Configuration.ImportRedirect.Value.302"), "302"));
    }

    /// <summary>
    /// Copies the editable fields of the form onto a redirect
    /// </summary>
    protected void UpdateRedirect(MigrationRedirect redirect, RedirectModel model)
    {
        // Only the editable fields are copied; Kind, RunId, the hit counters and the dates stay as
        // they are. The source path is trimmed so spaces typed around it don't become part of the
        // stored path. A target longer than WixMigrationDefaults.PathMaxLength is cut to that
        // length after trimming.
        redirect.StoreId = model.StoreId;
        redirect.SourcePath = model.SourcePath.Trim();
        redirect.StatusCode = model.StatusCode;
        redirect.IsActive = model.IsActive;
        redirect.MatchPrefix = model.MatchPrefix;

        //an empty target keeps the stored one, which stays the fallback of a redirect that follows its entity
        if (!string.IsNullOrWhiteSpace(model.TargetUrl))
            redirect.TargetUrl = CommonHelper.EnsureMaximumLength(model.TargetUrl.Trim(), WixMigrationDefaults.PathMaxLength);

        //a redirect that no longer follows its entity keeps its target URL as it is
        if (!model.FollowEntity)
        {
            // Clearing both entity fields is what PrepareRedirectModelAsync later reads as not
            // following. A checked FollowEntity leaves an existing link untouched and never
            // creates one.
            redirect.NopEntityName = null;
            redirect.NopEntityId = 0;
        }
    }

    #endregion

    #region Methods

    #region List

    /// <summary>
    /// Displays the redirect list with its search filters and the path test
    /// </summary>
    /// <param name="runId">Optional run id used to open the redirects of one migration run</param>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WixMigrationToolkit.Search.All");

        // As in the log list, a missing or non-positive run id leaves the grid unfiltered.
        var searchModel = new RedirectSearchModel { RunId = runId > 0 ? runId : null };
        searchModel.SetGridPageSize();
        // The store filter starts with an "All" item of value 0, which RedirectList passes on as
        // no store filter.
        searchModel.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        // Only the enum type of RedirectKind.Manual matters here; no kind is marked as selected.
        searchModel.AvailableKinds = (await RedirectKind.Manual.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableKinds.Insert(0, new SelectListItem(allText, "0"));
        // The enabled flag shown above the list comes from the current store's settings, because
        // the page has no store chosen yet when it opens.
        searchModel.RedirectsEnabled = (await _settingsService.LoadAsync(await GetStoreIdAsync(0))).RedirectsEnabled;

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRedirect/List.cshtml", searchModel);
    }

    /// <summary>
    /// Returns redirects as JSON for the searchable administration grid
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RedirectList(RedirectSearchModel searchModel)
    {
        // Every id filter of 0 or below is passed as null, meaning no filter, and grid page 1 is
        // asked for as page index 0.
        var redirects = await _redirectService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.KindId > 0 ? searchModel.KindId : null,
            searchModel.RunId > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);
        // The store names are read once per request and shared by every row, so mapping a page of
        // redirects needs no store lookup per row.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new RedirectListModel().PrepareToGridAsync(searchModel, redirects,
            () => redirects.SelectAwait(async redirect => await PrepareRedirectModelAsync(new RedirectModel(), redirect, stores)));

        return Json(model);
    }

    /// <summary>
    /// Tells which redirect a path would get, as the redirect middleware resolves it
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> TestPath(RedirectSearchModel searchModel)
    {
        // An empty or blank path returns Found false without loading settings or querying
        // redirects.
        if (string.IsNullOrWhiteSpace(searchModel.TestPath))
            return Json(new { Found = false });

        // A store filter of 0 tests the path against the current store.
        var storeId = await GetStoreIdAsync(searchModel.StoreId);
        var settings = await _settingsService.LoadAsync(storeId);
        var path = searchModel.TestPath.Trim();

        // When the path carries a language prefix, FindRowAsync gets both the full path and the
        // stripped path first. FindAsync looks up the stripped path alone only when that finds
        // nothing or when there was no prefix.
        var (prefix, strippedPath) = await _redirectService.SplitLanguagePrefixAsync(path, storeId);
        var match = !string.IsNullOrEmpty(prefix)
            ? await _redirectService.FindRowAsync(storeId, path, strippedPath)
            : null;
        match ??= await _redirectService.FindAsync(storeId, strippedPath);

        // A match without a target counts as not found, the same as no match at all.
        if (match is null || string.IsNullOrWhiteSpace(match.TargetUrl))
            return Json(new { Found = false });

        // The status code is the redirect's own when it is 301 or 302; otherwise the store setting
        // decides, and any setting other than 302 yields 301. For example, a row with 0 reports
        // 302 under a setting of 302 and 301 under a setting of 307. An empty query string is
        // passed because a typed test path carries none.
        return Json(new
        {
            Found = true,
            TargetUrl = MigrationRedirectService.BuildTargetUrl(match, prefix, QueryString.Empty, false),
            StatusCode = match.StatusCode is 301 or 302 ? match.StatusCode : (settings.RedirectStatusCode == 302 ? 302 : 301),
            Kind = await _localizationService.GetLocalizedEnumAsync(match.Kind),
            Source = await _localizationService.GetLocalizedEnumAsync(match.Source),
            match.RedirectId
        });
    }

    #endregion

    #region Create / Edit / Delete

    /// <summary>
    /// Displays the form of a new redirect
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // A new redirect starts active, of the manual kind, and for the current store.
        var model = new RedirectModel
        {
            StoreId = await GetStoreIdAsync(0),
            KindId = (int)RedirectKind.Manual,
            IsActive = true
        };
        await PrepareEditListsAsync(model);

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRedirect/Create.cshtml", model);
    }

    /// <summary>
    /// Adds a redirect made by hand; it belongs to no run, so no migration run overwrites it
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(RedirectModel model)
    {
        if (!ModelState.IsValid)
        {
            // The kind is set again before the form is redisplayed, since a redirect made here is
            // always manual.
            model.KindId = (int)RedirectKind.Manual;
            await PrepareEditListsAsync(model);
            return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRedirect/Create.cshtml", model);
        }

        // Kind and creation time are set here because UpdateRedirect copies only the editable
        // fields.
        var redirect = new MigrationRedirect { Kind = RedirectKind.Manual, CreatedOnUtc = DateTime.UtcNow };
        UpdateRedirect(redirect, model);
        await _redirectService.InsertAsync(redirect);

        _notificationService.SuccessNotification(await ResourceAsync("Added"));

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// Displays the form of a redirect
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        // An unknown id sends the admin back to the list instead of showing an empty form.
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect is null)
            return RedirectToAction(nameof(List));

        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        var model = await PrepareRedirectModelAsync(new RedirectModel(), redirect, stores);
        await PrepareEditListsAsync(model);

        return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRedirect/Edit.cshtml", model);
    }

    /// <summary>
    /// Saves a redirect
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(RedirectModel model)
    {
        // The stored redirect is read before validation, so a post for a deleted redirect returns
        // to the list even when the form is invalid.
        var redirect = await _redirectService.GetByIdAsync(model.Id);
        if (redirect is null)
            return RedirectToAction(nameof(List));

        if (!ModelState.IsValid)
        {
            //the display-only fields come from the stored redirect, the posted ones stay as typed
            var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
            var stored = await PrepareRedirectModelAsync(new RedirectModel(), redirect, stores);
            // RedirectModel is a record, so the with expression copies the stored model and
            // replaces only the posted fields. FollowEntity stays on only when the stored redirect
            // follows an entity; posting true for a redirect without one shows false.
            model = stored with
            {
                StoreId = model.StoreId,
                SourcePath = model.SourcePath,
                TargetUrl = model.TargetUrl,
                FollowEntity = model.FollowEntity && stored.FollowEntity,
                StatusCode = model.StatusCode,
                IsActive = model.IsActive,
                MatchPrefix = model.MatchPrefix
            };
            await PrepareEditListsAsync(model);
            return View("~/Plugins/Misc.WixMigrationToolkit/Areas/Admin/Views/WixMigrationRedirect/Edit.cshtml", model);
        }

        // UpdateRedirect changes the loaded entity before UpdateAsync persists it; a cleared
        // FollowEntity drops the entity link at this point.
        UpdateRedirect(redirect, model);
        await _redirectService.UpdateAsync(redirect);

        _notificationService.SuccessNotification(await ResourceAsync("Updated"));

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// Deletes a redirect
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect is null)
            return RedirectToAction(nameof(List));

        // The delete goes through the service's batch method with a single id.
        await _redirectService.DeleteAsync([redirect.Id]);

        _notificationService.SuccessNotification(await ResourceAsync("Deleted"));

        return RedirectToAction(nameof(List));
    }

    #endregion

    #endregion
}

/*
 * Builds an approximate WixSiteInfo for one connected site from a series of small probes, and
 * records a WixRequirementState per StepRequirement along with per-step counts. ReadAsync is the
 * entry point and runs the steps in a fixed order: it reads the catalog version first, then site
 * URLs and properties, then branches on the catalog version for the product, category, inventory
 * and brand probes, and then reads locations, orders, discounts, gift cards, customers, labels,
 * blog and redirects. Most capability probes go through ProbeAsync, which turns each result into a
 * state via ToState. Later steps read earlier results: the Contacts state gates the label read,
 * and v1 Brands copies the Stores state. The first product and first order returned are kept until
 * the end to fill in currency, weight unit and tax when the site properties lack them.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Reads a Wix <see cref="WixSiteInfo"/> from a connected site. Each requirement is probed with a bounded
/// read, so refreshing the sidebar stays a handful of small requests even on very large shops.
/// </summary>
public class WixSiteReader
{
    #region Fields

    /// <summary>
    /// _pagedReader serves both the bounded probes and the full paged reads. _client sends single
    /// raw requests where the exact status code or a count field is needed.
    /// </summary>
    protected readonly WixPagedReader _pagedReader;
    protected readonly WixRestClient _client;

    #endregion

    #region Ctor

    public WixSiteReader(WixPagedReader pagedReader, WixRestClient client)
    {
        _pagedReader = pagedReader;
        _client = client;
    }

    #endregion

    #region Methods

    /// <summary>
    /// The permission scope each requirement depends on, shown when a probe is denied.
    /// </summary>
    public static IReadOnlyDictionary<StepRequirement, string> ScopeNames { get; } =
        new Dictionary<StepRequirement, string>
        {
            [StepRequirement.Stores]      = "Store Products",
            [StepRequirement.StoresAdmin] = "Store Products Admin",
            [StepRequirement.Inventory]   = "Inventory",
            [StepRequirement.Categories]  = "Category Trees",
            [StepRequirement.Brands]      = "Store Products Admin (v3)",
            [StepRequirement.Locations]   = "Stores Locations",
            [StepRequirement.Orders]      = "Order Management (orders.EcomOrders.READ)",
            [StepRequirement.Discounts]   = "Trigger-a-Sale",
            [StepRequirement.Coupons]     = "Coupons",
            [StepRequirement.GiftCards]   = "Gift Cards",
            [StepRequirement.Members]     = "Member Badges (member.ADMIN)",
            [StepRequirement.Contacts]    = "Contacts (contacts-sau.CONTACTS_SAU.READ)",
            [StepRequirement.Blog]        = "Blog",
            [StepRequirement.Seo]         = "Site Redirects (seo-url-redirects.REDIRECT.MANAGE_REDIRECT)",
            [StepRequirement.SiteUrls]    = "Site URLs",
        };

    /// <summary>Converts a probe result into the requirement state shown in the sidebar.</summary>
    protected static WixRequirementState ToState(WixProbe probe, StepRequirement requirement)
    {
        // The checks run in this order, so a denied probe is reported as a missing scope rather
        // than as not installed. A requirement absent from ScopeNames gets a null detail.
        if (probe.Success)
            return new WixRequirementState(WixRequirementStatus.Available);

        if (probe.IsPermissionDenied)
            return new WixRequirementState(WixRequirementStatus.PermissionMissing,
                ScopeNames.GetValueOrDefault(requirement));

        if (probe.IsNotFound)
            return new WixRequirementState(WixRequirementStatus.NotInstalled);

        // The leftover failures are 5xx, status 0 and 429, which are treated as transient and
        // shown as Unknown. Any other code is shown as Error. For example, a 503 gives Unknown
        // with probe.Error, and a 400 gives Error.
        return probe.StatusCode >= 500 || probe.StatusCode == 0 || probe.StatusCode == (int)HttpStatusCode.TooManyRequests
            ? new WixRequirementState(WixRequirementStatus.Unknown, probe.Error)
            : new WixRequirementState(WixRequirementStatus.Error, probe.Error);
    }

    /// <summary>
    /// Probes an endpoint and records its approximate capability state on the site info, returning
    /// the probe for callers that also need its data.
    /// </summary>
    protected async Task<WixProbe> ProbeAsync(WixSiteInfo info, WixMigrationSettings settings,
        StepRequirement requirement, WixEndpoint endpoint, JsonObject? body, CancellationToken cancellationToken)
    {
        // The state is written under the requirement key and replaces any state stored there
        // earlier in the same read.
        var probe = await _pagedReader.ProbeAsync(settings, endpoint, body, null, cancellationToken);
        info.Requirements[requirement] = ToState(probe, requirement);

        return probe;
    }

    /// <summary>
    /// A cheap total for a catalog v3 count-aggregation endpoint, or <c>null</c> when the read failed.
    /// </summary>
    protected async Task<int?> CountAsync(WixMigrationSettings settings, string path, JsonObject body, CancellationToken cancellationToken)
    {
        // Only WixApiException is caught and turned into null. Other exceptions, such as
        // cancellation, propagate. Callers use ?? to fall back to a probe total when this returns
        // null.
        try
        {
            var response = await _client.PostJsonAsync(settings, path, body, cancellationToken);
            return WixJson.Int(response, "count");
        }
        catch (WixApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads which catalog version the site runs. A version forced in the settings wins; when the version
    /// endpoint gives no answer, the v3 and then the v1 product queries decide.
    /// </summary>
    protected async Task ReadCatalogVersionAsync(WixSiteInfo info, WixMigrationSettings settings,
        CancellationToken cancellationToken)
    {
        // A raw SendAsync is used here, not a probe, so the exact status code can be inspected.
        // The call runs before the settings override, so a forced catalog mode still checks the
        // API key through the 401 test below.
        var response = await _client.SendAsync(settings,
            new WixRequest { Method = HttpMethod.Get, Path = WixEndpoints.CatalogVersion.Path }, cancellationToken);

        // A 401 ends the whole ReadAsync, because nothing up the chain in this class catches the
        // exception.
        if (response.StatusCode == (int)HttpStatusCode.Unauthorized)
            throw new WixApiException(
                $"The site rejected the API key (401){(string.IsNullOrEmpty(response.ErrorMessage) ? string.Empty : $": {response.ErrorMessage}")}. "
                + "The key's scope still authorizes the call but the site does not recognize it - typically an account- or sandbox-level V2 key pasted for a site. "
                + "Create a key on that site under Settings > Headless > V2 Keys, assign Resource \"Site\" and select the site there.",
                response);

        // Status 0 together with an error text is also fatal. Status 0 without an error text falls
        // through and is judged by the later checks.
        if (response.StatusCode == 0 && !string.IsNullOrEmpty(response.Error))
            throw new WixApiException(response.Error, response);

        // On success the version string is matched case-insensitively. For example, "v3" becomes
        // V3, and a missing or unrecognised value becomes Unknown. On 403 only a note is added and
        // the version is left as it was, so the product probes below can still decide it.
        if (response.IsSuccess)
        {
            info.CatalogVersion = WixJson.Str(response.Json, "version")?.ToUpperInvariant() switch
            {
                "V1" => WixCatalogVersion.V1,
                "V3" => WixCatalogVersion.V3,
                "NOT_PROVISIONED" => WixCatalogVersion.NotInstalled,
                _ => WixCatalogVersion.Unknown,
            };
        }
        else if (response.StatusCode == (int)HttpStatusCode.Forbidden)
            info.Notes.Add($"The site could not confirm which Wix catalog it runs (403 Forbidden): {response.Error} " +
                           "The connected API key lacks the Store Catalog scope for catalog/version; an admin must grant " +
                           "Headless Settings Catalog Read on the site before Wix can tell v3 sites apart from v1 sites.");

        // The settings mode is applied after the endpoint read, so a forced V1 or V3 overwrites
        // whatever the endpoint reported and is flagged through CatalogVersionForced.
        switch (settings.CatalogVersionMode)
        {
            case CatalogVersionMode.V1:
                info.CatalogVersion = WixCatalogVersion.V1;
                info.CatalogVersionForced = true;
                break;
            case CatalogVersionMode.V3:
                info.CatalogVersion = WixCatalogVersion.V3;
                info.CatalogVersionForced = true;
                break;
            default:
                // A definite answer from the version endpoint (V1, V3 or NotInstalled) skips the
                // probes. Only Unknown leads on to them.
                if (info.CatalogVersion != WixCatalogVersion.Unknown)
                    break;

                // The v3 query is tried first, and a success settles the version without sending
                // the v1 query.
                var v3Probe = await _pagedReader.ProbeAsync(settings,
                    WixEndpoints.ProductsV3, new JsonObject(), null, cancellationToken);

                if (v3Probe.Success)
                {
                    info.CatalogVersion = WixCatalogVersion.V3;
                    break;
                }

                var v1Probe = await _pagedReader.ProbeAsync(settings,
                    WixEndpoints.ProductsV1, new JsonObject(), null, cancellationToken);

                // A v1 success gives V1, and a 404 on both queries gives NotInstalled. The method
                // throws only when all three reads look transient. For example, version 503, v3
                // 429 and v1 0 throws. Version 403 with v3 500 and v1 500 does not throw, because
                // a 403 on the version endpoint is not in the transient set, so the version stays
                // Unknown.
                if (v1Probe.Success)
                    info.CatalogVersion = WixCatalogVersion.V1;
                else if (v1Probe.IsNotFound && v3Probe.IsNotFound)
                    info.CatalogVersion = WixCatalogVersion.NotInstalled;
                else if ((response.StatusCode >= 500 || response.StatusCode == (int)HttpStatusCode.TooManyRequests)
                         && (v3Probe.StatusCode >= 500 || v3Probe.StatusCode == 0 || v3Probe.StatusCode == (int)HttpStatusCode.TooManyRequests)
                         && (v1Probe.StatusCode >= 500 || v1Probe.StatusCode == 0 || v1Probe.StatusCode == (int)HttpStatusCode.TooManyRequests))
                    throw new WixApiException(
                        $"The Wix catalog probes did not return a definite answer (catalog/version, v3 and v1 product queries returned HTTP {response.StatusCode}, " +
                        $"{v3Probe.StatusCode}, {v1Probe.StatusCode}" +
                        $"{(string.IsNullOrEmpty(v1Probe.Error) ? string.Empty : $": {v1Probe.Error}")}). Wait a moment and refresh again; if it keeps " +
                        "happening, check the Wix Dev Center API status or Headless Settings logs.", response);

                // Mixed outcomes leave the version at Unknown, and ReadAsync then treats the
                // catalog as blocked.
                break;
        }
    }

    /// <summary>Reads the site's URLs and its primary URL.</summary>
    protected async Task ReadSiteUrlsAsync(WixSiteInfo info, WixMigrationSettings settings, CancellationToken cancellationToken)
    {
        // The SiteUrls state is recorded first. On failure no URLs are added and PrimaryUrl stays
        // as it was.
        var probe = await ProbeAsync(info, settings, StepRequirement.SiteUrls, WixEndpoints.SiteUrls, null, cancellationToken);
        if (!probe.Success)
            return;

        foreach (var item in WixJson.Nodes(probe.Json, "urls"))
        {
            var url = WixJson.Str(item, "baseUrl");
            if (string.IsNullOrEmpty(url))
                continue;

            // Trailing slashes are trimmed, so a base URL ending in one or more slashes is stored
            // without them. Items with an empty baseUrl are skipped before this point.
            info.Urls.Add(url!.TrimEnd('/'));

            // The first item flagged primary wins, and later primary flags are ignored.
            if (WixJson.Bool(item, "primary") && string.IsNullOrEmpty(info.PrimaryUrl))
                info.PrimaryUrl = url.TrimEnd('/');
        }

        // If no item is flagged primary, the first stored URL is used. PrimaryUrl stays null when
        // no URL was read.
        info.PrimaryUrl ??= info.Urls.FirstOrDefault();
    }

    /// <summary>Reads the site's name, locales, time zone, currency and contact details.</summary>
    protected async Task ReadSitePropertiesAsync(WixSiteInfo info, WixMigrationSettings settings, CancellationToken cancellationToken)
    {
        // This probe goes straight to the paged reader, so no requirement state is recorded. A
        // failure only adds a note and leaves every property below unset.
        var probe = await _pagedReader.ProbeAsync(settings, WixEndpoints.SiteProperties, null, null, cancellationToken);
        if (!probe.Success)
        {
            info.Notes.Add($"Site basics could not be read ({probe.Error}); the account may lack Headless Settings Account Read.");
            return;
        }

        // Older sites return the fields at the root, current ones return them under "properties".
        var properties = WixJson.Get(probe.Json, "properties") ?? probe.Json;

        // siteDisplayName is preferred, and name is used only when it is absent.
        info.SiteName = WixJson.Str(properties, "siteDisplayName") ?? WixJson.Str(properties, "name");
        info.Email = WixJson.Str(properties, "email");
        info.Phone = WixJson.Str(properties, "phone");
        info.TimeZone = WixJson.Str(properties, "timeZone");
        // The currency is upper-cased. CurrencySource is set to "properties" only when a value
        // exists; otherwise ReadAsync later tries the first product and the first order.
        info.CurrencyCode = WixJson.Str(properties, "currencyCode")?.ToUpperInvariant();

        if (!string.IsNullOrEmpty(info.CurrencyCode))
            info.CurrencySource = "properties";

        // Composing language and country restores full culture codes.
        var language = WixJson.Str(properties, "languageCode") ?? WixJson.Str(properties, "language");
        // The country is used only together with a language. For example, "EN" and "US" give
        // Language "en" and Locale "en-us". "EN" alone gives "en". A country without a language
        // gives a null Locale.
        var country = WixJson.Str(properties, "countryCode");

        info.Language = language?.ToLowerInvariant();
        info.Locale = string.IsNullOrEmpty(language)
            ? null
            : string.IsNullOrEmpty(country) ? language.ToLowerInvariant() : $"{language}-{country}".ToLowerInvariant();

        // Entries without a languageCode are skipped. The first argument is the lower-cased code.
        foreach (var locale in WixJson.Nodes(properties, "supportedLanguages"))
        {
            var supportedLanguage = WixJson.Str(locale, "languageCode")?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(supportedLanguage))
                info.Languages.Add(new WixLanguage(supportedLanguage,
                    WixJson.Str(locale, "languageCode") ?? WixJson.Str(locale, "language"),
                    WixJson.Bool(locale, "primary")));
        }
    }

    /// <summary>
    /// Reads the store locations that can carry stock.
    /// </summary>
    protected async Task ReadLocationsAsync(WixSiteInfo info, WixMigrationSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            // This is a full paged read sorted by name, not a bounded probe. Locations is marked
            // Available as soon as the read succeeds, even if every location is then filtered out.
            var locations = await _pagedReader.ReadAllAsync(settings, WixEndpoints.Locations, null,
                new List<KeyValuePair<string, string>> { new("sort", "name") }, cancellationToken);

            info.Requirements[StepRequirement.Locations] = new WixRequirementState(WixRequirementStatus.Available);

            // Archived locations and locations that fail IsInventoryLocation are left out of
            // info.Locations.
            foreach (var location in locations)
                if (!WixJson.Bool(location, "isArchived") && IsInventoryLocation(location))
                    info.Locations.Add(new WixLocation(WixJson.Str(location, "id"),
                        WixJson.Str(location, "displayName"),
                        WixJson.Bool(location, "isDefault")));
        }
        catch (WixApiException exception)
        {
            // This mapping mirrors ToState for exceptions: permission denied gives the scope name,
            // not found gives NotInstalled, server errors and throttling give Unknown, and
            // anything else gives Error.
            info.Requirements[StepRequirement.Locations] = exception.IsPermissionDenied
                ? new WixRequirementState(WixRequirementStatus.PermissionMissing, ScopeNames[StepRequirement.Locations])
                : exception.IsNotFound
                    ? new WixRequirementState(WixRequirementStatus.NotInstalled)
                    : exception.IsServerError || exception.IsThrottled
                        ? new WixRequirementState(WixRequirementStatus.Unknown, exception.Message)
                        : new WixRequirementState(WixRequirementStatus.Error, exception.Message);
        }
    }

    /// <summary>Reads the site's labels.</summary>
    protected async Task ReadLabelsAsync(WixSiteInfo info, WixMigrationSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            // Failures are swallowed without recording a requirement state. Labels without an id
            // are skipped, and a missing displayName falls back to the id.
            var labels = await _pagedReader.ReadAllAsync(settings, WixEndpoints.Labels, null, null, cancellationToken);
            foreach (var label in labels)
            {
                var id = WixJson.Str(label, "id");
                if (!string.IsNullOrEmpty(id))
                    info.Labels.Add(new WixLabel(id, WixJson.Str(label, "displayName") ?? id, WixJson.Str(label, "pageUrlPart")));
            }
        }
        catch (WixApiException)
        {
            // Labels are optional.
        }
    }

    /// <summary>
    /// A location counts when it lists no inventory types or includes the v1 inventory type.
    /// </summary>
    public static bool IsInventoryLocation(JsonElement location)
    {
        // The match is case-insensitive. For example, ["V1","v3"] gives true, ["v3"] gives false,
        // and an empty list gives true.
        var types = WixJson.Strings(location, "availableInventoryTypes");

        return !types.Any() || types.Any(type => string.Equals(type, "v1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads an approximate <see cref="WixSiteInfo"/> for the migration settings. Every probe is bounded,
    /// so the whole read costs a handful of requests regardless of catalog size.
    /// </summary>
    public virtual async Task<WixSiteInfo> ReadAsync(WixMigrationSettings settings, CancellationToken cancellationToken)
    {
        // The site id comes from the settings after MigrationSettingsService normalises it.
        var info = new WixSiteInfo
        {
            SiteId = MigrationSettingsService.NormalizeSiteId(settings.SiteId),
        };

        // The catalog version must come first: it can throw and end the read, and its value
        // selects the branch below.
        await ReadCatalogVersionAsync(info, settings, cancellationToken);
        await ReadSiteUrlsAsync(info, settings, cancellationToken);
        await ReadSitePropertiesAsync(info, settings, cancellationToken);

        // A configured site URL wins when it normalises to a non-empty string. Otherwise
        // PrimaryUrl is used, which may be null.
        info.SiteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl) is { Length: > 0 } configured
            ? configured
            : info.PrimaryUrl;

        // A default JsonElement has ValueKind Undefined, and the fallbacks at the end test for
        // Object. So a branch that never assigns these values simply adds nothing.
        var firstProduct = default(JsonElement);
        var firstOrder = default(JsonElement);

        switch (info.CatalogVersion)
        {
            case WixCatalogVersion.V1:
                {
                    // The v1 Stores probe counts visible products only. Brands copies the Stores
                    // state, and the Brands count is set to null further down.
                    var v1Probe = await ProbeAsync(info, settings, StepRequirement.Stores, WixEndpoints.ProductsV1,
                        new JsonObject { ["includeVariants"] = false, ["includeHiddenProducts"] = false },
                        cancellationToken);

                    firstProduct = v1Probe.First;
                    info.Counts[MigrationStepType.Products] = v1Probe.Total;
                    info.Requirements[StepRequirement.Brands] = info.Requirements[StepRequirement.Stores];

                    // The hidden-products query bypasses ProbeAsync and records StoresAdmin
                    // explicitly, so the Stores state is not overwritten.
                    var v1HiddenProbe = await _pagedReader.ProbeAsync(settings, WixEndpoints.ProductsV1, new JsonObject
                    {
                        ["includeVariants"] = false,
                        ["includeHiddenProducts"] = true,
                        ["hideProductFilters"] = true
                    }, null, cancellationToken);

                    info.Requirements[StepRequirement.StoresAdmin] = ToState(
                        v1HiddenProbe, StepRequirement.StoresAdmin);

                    if (v1HiddenProbe.Success)
                    {
                        // When hidden products can be read, the count includes them.
                        // HiddenProductsReadable is true only when that total exceeds the visible
                        // total; otherwise it is null. For example, 40 visible and 45 with hidden
                        // gives a count of 45 and true. 40 and 40 gives 40 and null.
                        info.Counts[MigrationStepType.Products] = v1HiddenProbe.Total ?? v1Probe.Total;
                        info.HiddenProductsReadable = v1HiddenProbe.Total > v1Probe.Total ? true : null;
                    }
                    else
                        info.HiddenProductsReadable = false;

                    var v1CategoriesProbe = await ProbeAsync(info, settings, StepRequirement.Categories, WixEndpoints.CollectionsV1,
                        new JsonObject(), cancellationToken);

                    info.Counts[MigrationStepType.Categories] = v1CategoriesProbe.Total;

                    // On v1 the inventory count is the inventory endpoint's own total, not the
                    // product count.
                    var v1StockProbe = await ProbeAsync(info, settings, StepRequirement.Inventory, WixEndpoints.InventoryV1,
                        new JsonObject(), cancellationToken);

                    info.Counts[MigrationStepType.Inventory] = v1StockProbe.Total;
                    info.Counts[MigrationStepType.Brands] = null;
                }
                break;
            case WixCatalogVersion.V3:
                {
                    // Requesting the CURRENCY field lets the first product carry a currency for
                    // the fallback at the end.
                    var v3Probe = await ProbeAsync(info, settings, StepRequirement.Stores,
                        WixEndpoints.ProductsV3, new JsonObject { ["fields"] = new JsonArray("CURRENCY") },
                        cancellationToken);

                    firstProduct = v3Probe.First;
                    info.Counts[MigrationStepType.Products] = v3Probe.Total;

                    var v3HiddenProbe = await _pagedReader.ProbeAsync(settings, WixEndpoints.ProductsV3,
                        new JsonObject { ["fields"] = new JsonArray("HIDDEN_PRODUCTS") }, null, cancellationToken);

                    info.Requirements[StepRequirement.StoresAdmin] = ToState(v3HiddenProbe, StepRequirement.StoresAdmin);
                    // On v3, HiddenProductsReadable is simply whether the hidden-products probe
                    // succeeded.
                    info.HiddenProductsReadable = v3HiddenProbe.Success;

                    // Only the Inventory state is recorded here. On v3 the inventory count is
                    // copied from the product count further down.
                    await ProbeAsync(info, settings, StepRequirement.Inventory, WixEndpoints.InventoryV3, new JsonObject(), cancellationToken);

                    var v3TreeProbe = await ProbeAsync(info, settings, StepRequirement.Categories,
                        WixEndpoints.CategoriesV3, new JsonObject
                        {
                            ["treeReference"] = new JsonObject { ["appNamespace"] = WixMigrationDefaults.CategoriesTreeNamespace },
                            ["includeHiddenCategories"] = true
                        }, cancellationToken);

                    info.Counts[MigrationStepType.Categories] = v3TreeProbe.Total;

                    // Brands are probed only on v3, which records their own state and count.
                    var brandsProbe = await ProbeAsync(info, settings, StepRequirement.Brands, WixEndpoints.BrandsV3, new JsonObject(), cancellationToken);
                    info.Counts[MigrationStepType.Brands] = brandsProbe.Total;

                    if (v3Probe.Success)
                    {
                        // Hidden products are counted only when they can be read and are to be imported.
                        var productsCountBody = new JsonObject();
                        // The count is limited to visible products unless hidden products are both
                        // readable and set to be imported. For example, ImportHiddenProducts on
                        // with a denied hidden probe still filters on visible = true.
                        if (!v3HiddenProbe.Success || !settings.ImportHiddenProducts)
                            productsCountBody["filter"] = new JsonObject { ["visible"] = true };

                        // The aggregate count replaces the probe total when it succeeds. The
                        // inventory count mirrors it. When v3Probe fails, neither count is refined
                        // here and Inventory gets no count at all.
                        info.Counts[MigrationStepType.Products] = await CountAsync(settings, WixEndpoints.ProductsCountV3Path, productsCountBody, cancellationToken) ?? v3Probe.Total;
                        info.Counts[MigrationStepType.Inventory] = info.Counts[MigrationStepType.Products];
                    }

                    // The tree probe included hidden categories. The refined count includes them
                    // only when ImportHiddenCategories is set, and it falls back to the probe
                    // total if the count read fails.
                    if (v3TreeProbe.Success)
                        info.Counts[MigrationStepType.Categories] = await CountAsync(settings, WixEndpoints.CategoriesCountV3Path, new JsonObject
                            {
                                ["treeReference"] = new JsonObject { ["appNamespace"] = WixMigrationDefaults.CategoriesTreeNamespace },
                                ["includeHiddenCategories"] = settings.ImportHiddenCategories
                            }, cancellationToken) ?? v3TreeProbe.Total;
                }
                break;
            default:
                {
                    // The default branch covers NotInstalled, Unknown and any other value. The
                    // detail text tells a catalog that was not found apart from one whose product
                    // reads could not be confirmed.
                    var blockedState = new WixRequirementState(WixRequirementStatus.NotInstalled,
                        info.CatalogVersion == WixCatalogVersion.NotInstalled
                            ? "Not installed (the v1 and v3 catalog probes both found no site catalog)"
                            : "Not installed (the catalog-version probe does not authorize product reads)");

                    // All five catalog-dependent requirements share one state, and none of their
                    // counts are set on this path.
                    foreach (var requirement in new[] { StepRequirement.Stores, StepRequirement.StoresAdmin, StepRequirement.Inventory, StepRequirement.Categories, StepRequirement.Brands })
                        info.Requirements[requirement] = blockedState;
                }
                break;
        }

        // Locations are read on every catalog version, but they are counted only on V3. On other
        // versions the count is 0 even when locations were found.
        await ReadLocationsAsync(info, settings, cancellationToken);
        info.Counts[MigrationStepType.Locations] = info.CatalogVersion == WixCatalogVersion.V3
            ? info.Locations.Count
            : 0;

        // Orders are sorted by createdDate descending. Their First item feeds the currency,
        // weight-unit and tax fallbacks at the end.
        var ordersProbe = await ProbeAsync(info, settings, StepRequirement.Orders, WixEndpoints.Orders,
            new JsonObject
            {
                ["search"] = new JsonObject
                {
                    ["sorting"] = new JsonArray(new JsonObject { ["fieldName"] = "createdDate", ["order"] = "DESC" }),
                }
            }, cancellationToken);
        info.Counts[MigrationStepType.Orders] = ordersProbe.Total;
        firstOrder = ordersProbe.First;

        var discountRulesProbe = await ProbeAsync(info, settings, StepRequirement.Discounts, WixEndpoints.DiscountRules, new JsonObject(), cancellationToken);
        var couponsProbe = await ProbeAsync(info, settings, StepRequirement.Coupons, WixEndpoints.Coupons, new JsonObject(), cancellationToken);
        // Discounts are the sum of rules and coupons, where a missing side counts as 0. The result
        // is null only when both totals are null. For example, 3 rules with a null coupons total
        // gives 3.
        info.Counts[MigrationStepType.Discounts] = discountRulesProbe.Total is null && couponsProbe.Total is null
            ? null
            : (discountRulesProbe.Total ?? 0) + (couponsProbe.Total ?? 0);
        var giftCardsProbe = await ProbeAsync(info, settings, StepRequirement.GiftCards, WixEndpoints.GiftCards, new JsonObject(), cancellationToken);
        info.Counts[MigrationStepType.GiftCards] = giftCardsProbe.Total;

        var membersProbe = await ProbeAsync(info, settings, StepRequirement.Members, WixEndpoints.Members, new JsonObject(), cancellationToken);
        var contactsProbe = await ProbeAsync(info, settings, StepRequirement.Contacts, WixEndpoints.Contacts, new JsonObject(), cancellationToken);

        info.ContactsCount = contactsProbe.Total;
        // In ContactsMode.All the contacts total is used when it is known; otherwise customers
        // fall back to the members total. For example, mode All with contacts denied uses the
        // members total.
        info.Counts[MigrationStepType.Customers] = settings.ContactsMode == ContactsMode.All && contactsProbe.Total.HasValue
            ? contactsProbe.Total
            : membersProbe.Total;

        // Labels are read only when the Contacts probe came back Available.
        if (info.Requirements[StepRequirement.Contacts].Status == WixRequirementStatus.Available)
            await ReadLabelsAsync(info, settings, cancellationToken);

        var blogProbe = await ProbeAsync(info, settings, StepRequirement.Blog, WixEndpoints.Posts("post"), new JsonObject(), cancellationToken);

        // The blogger prefix is tried only after a 404 on "post". It bypasses ProbeAsync, so a
        // failed retry keeps the original Blog state and probe.
        if (blogProbe.IsNotFound)
        {
            // Some sites expose blog content under the blogger prefix.
            var bloggerProbe = await _pagedReader.ProbeAsync(settings, WixEndpoints.Posts("blogger"), new JsonObject(), null, cancellationToken);
            if (bloggerProbe.Success)
            {
                info.BlogPrefix = "blogger";
                blogProbe = bloggerProbe;
                info.Requirements[StepRequirement.Blog] = ToState(bloggerProbe, StepRequirement.Blog);
            }
        }

        info.Counts[MigrationStepType.Blogs] = blogProbe.Total;

        // Blog categories use info.BlogPrefix, which is set here only when the blogger fallback
        // succeeded. The result records no requirement state, and it stays unset when the blog
        // probe failed.
        if (blogProbe.Success)
            info.BlogCategoriesCount = (await _pagedReader.ProbeAsync(settings, WixEndpoints.BlogCategories(info.BlogPrefix), new JsonObject(), null, cancellationToken)).Total;

        var redirectsProbe = await ProbeAsync(info, settings, StepRequirement.Seo, WixEndpoints.Redirects, null, cancellationToken);
        // Redirects use ItemCount rather than Total, and the count is null whenever the probe
        // failed.
        info.Counts[MigrationStepType.Redirects] = redirectsProbe.Success ? redirectsProbe.ItemCount : null;

        // The currency fallback runs only when the site properties supplied no currency code. The
        // product currency is tried before the order currency, and CurrencySource names whichever
        // supplied the code.
        if (string.IsNullOrEmpty(info.CurrencyCode))
        {
            // Fall back to the currency of the first product, then of the first order.
            var productCurrency = firstProduct.ValueKind == JsonValueKind.Object
                ? WixJson.Str(firstProduct, "currency") ?? WixJson.Str(firstProduct, "defaultCurrency")
                : null;
            var orderCurrency = firstOrder.ValueKind == JsonValueKind.Object
                ? WixJson.Str(firstOrder, "currency")
                : null;

            info.CurrencyCode = (productCurrency ?? orderCurrency)?.ToUpperInvariant();
            info.CurrencySource = productCurrency != null ? "products" : orderCurrency != null ? "orders" : null;
        }

        // A configured unit counts only when it trims and upper-cases to KG or LB. For example, "
        // lb " becomes LB from the settings, while "g" is ignored, leading to the order's unit and
        // then the KG default.
        var configuredWeight = settings.WeightUnit?.Trim().ToUpperInvariant();
        var orderWeight = firstOrder.ValueKind == JsonValueKind.Object
            ? WixJson.Str(firstOrder, "weightUnit")?.ToUpperInvariant() : null;
        {
            if (configuredWeight is "KG" or "LB")
            {
                info.WeightUnit = configuredWeight;
                info.WeightUnitSource = "settings";
            }
            else if (orderWeight is "KG" or "LB")
            {
                info.WeightUnit = orderWeight;
                info.WeightUnitSource = "orders";
            }
            else
            {
                info.WeightUnit = "KG";
                info.WeightUnitSource = "default";
            }

            // Tax inclusion is taken only from the first order. With no order it keeps whatever
            // value it already had.
            if (firstOrder.ValueKind == JsonValueKind.Object)
                info.TaxIncludedInPrices = WixJson.BoolN(firstOrder, "taxIncludedInPrices");

            // With no name from the properties, the site name falls back to the primary URL and
            // then to the site id.
            info.SiteName ??= info.PrimaryUrl ?? info.SiteId;
        }

        // The returned info reflects probe outcomes only. Catalog-version failures are the only
        // errors from this read path that surface as exceptions.
        return info;
    }

    #endregion
}

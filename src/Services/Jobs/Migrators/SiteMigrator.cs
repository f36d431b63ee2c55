/*
 * Reads site-level information from Wix, keeps it on the migration context for later steps,
 * reports what it finds, and records it once in the map. ExtractAsync opens the step, fetches the
 * site info (the call that fails on bad credentials), and sets the site, catalog source and counts
 * on the context. It then logs notes, catalog version, weight unit source, languages and labels.
 * CheckCurrencyAsync resolves the site currency and may create it, reject it or only warn, after
 * which selected steps the site cannot feed are listed. Outside a dry run the settings are
 * serialized to JSON and saved, and the step closes with one success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates the Wix site as a whole (SITE step).
/// 
/// Captures site-level settings once (site id, site URL, catalog version,
/// currency, weight unit, URL prefixes) and writes them to the map
/// as a single SiteInfo resource.
/// 
/// This step is the natural place to verify connectivity: if the Wix API rejects
/// the credentials, we find out here.
/// </summary>
public class SiteMigrator : EntityMigratorBase
{
    protected readonly ICurrencyService _currencyService;

    public SiteMigrator(MigrationServices services, ICurrencyService currencyService) : base(services)
    {
        _currencyService = currencyService;
    }

    /// <summary>
    /// Sets context.SiteCurrency to the store currency whose code matches the site's, or null when
    /// the site has no code or there is no match. UnknownCurrencyMode decides what happens only
    /// when the match fails, an Orders, GiftCards or Discounts step is in the run, and the code
    /// differs from the primary currency. A found currency that is not the primary one only adds an
    /// informational warning.
    /// </summary>
    protected virtual async Task CheckCurrencyAsync(MigrationContext context, WixSiteInfo site)
    {
        var settings = context.Settings;

        //make sure that source currency is added if we will import orders, gift cards or value coupons
        context.SiteCurrency = string.IsNullOrEmpty(site.CurrencyCode)
            ? null
            : await _currencyService.GetCurrencyByCodeAsync(site.CurrencyCode);

        // True if any step that carries money amounts is part of this run; without one, a missing
        // currency is not reported at all.
        var moneyBearerStepSelected = MigrationRunService.HasStep(context.Run, MigrationStepType.Orders)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.GiftCards)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.Discounts);

        //if not yet mapped and will be used
        if (context.SiteCurrency is null && moneyBearerStepSelected
            && !string.IsNullOrEmpty(site.CurrencyCode))
        {
            // The comparison ignores case, so a site code usd against a primary USD counts as the
            // same and nothing is reported; a null primary currency never matches.
            if (string.Equals(site.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                //same as source - no warning needed
            }
            else
            {
                switch (settings.UnknownCurrencyMode)
                {
                    // Because of the guard, a dry run in CreateCurrency mode inserts nothing and
                    // falls through to the default branch, which only warns.
                    case UnknownCurrencyMode.CreateCurrency when !context.IsDryRun:
                        // The new record is unpublished and has rate 1, so amounts in it equal
                        // primary amounts until a real rate is set.
                        var currency = new Currency
                        {
                            Name = site.CurrencyCode,
                            CurrencyCode = site.CurrencyCode,
                            Rate = 1.00000000M,
                            DisplayLocale = string.Empty,
                            CustomFormatting = string.Empty,
                            Published = false,
                            DisplayOrder = 99,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow,
                            RoundingType = RoundingType.Rounding001
                        };
                        await _currencyService.InsertCurrencyAsync(currency);
                        context.SiteCurrency = currency;
                        await WarnAsync(context, "Site currency " + site.CurrencyCode + " was not found in this nopCommerce store; a new Currency record"
                            + " was created (Published=No, DisplayOrder=99, Rate=1.00000000 - review before publishing prices in it).");
                        // Returning here skips the differs-from-primary warning below, since the
                        // warning just written already describes the new record.
                        return;

                    case UnknownCurrencyMode.FailStep:
                        await WarnAsync(context, "Site currency " + site.CurrencyCode + " is not a Currency record in this nopCommerce store. "
                            + "The step fails before any data is imported - review the site Currency (Local plugins -> Wix Site Migration) "
                            + "or apply Market Listings mode excluding the Catalog in the Wix Merchant UI, which usually results in a default shop currency.");
                        // The throw happens before ExtractAsync reaches the map save, so a failed
                        // step leaves no SiteInfo record behind.
                        throw new InvalidOperationException("Site currency " + site.CurrencyCode + " is not a Currency record in this nopCommerce store.");

                    default:
                        await WarnAsync(context, "Site currency " + site.CurrencyCode + " is not a Currency record in this nopCommerce store; "
                            + "prices affected by migrated catalog remain in the store's primary currency: " + context.PrimaryCurrency?.CurrencyCode);
                        return;
                }
            }
        }

        //site currency differs from primary store currency (just info)
        if (context.SiteCurrency != null
            && context.PrimaryCurrency != null
            && context.SiteCurrency.Id != context.PrimaryCurrency.Id)
        {
            // Reached when the currency was found by code; records are compared by Id, so the
            // primary currency itself never triggers this.
            await WarnAsync(context, $"Site currency {site.CurrencyCode} differs from primary store currency ({context.PrimaryCurrency.CurrencyCode}). " +
                $"Usually this means that most of the Catalog does not have any Fixed Price(s) set in {site.CurrencyCode}" +
                $"; migrated amounts could differ from real order totals ({context.SiteCurrency.Rate} rate). " +
                $"Consider specifying fixed product prices in {site.CurrencyCode}" +
                " or changing the primary display currency before migrating orders, gift cards and discounts.");
        }
    }

    public override MigrationStepType StepType => MigrationStepType.Site;

    /// <summary>
    /// Always one item, the site itself, which matches Succeeded = 1 and the count passed to
    /// EndExtractAsync.
    /// </summary>
    public override Task<int?> CountAsync(MigrationContext context) => Task.FromResult<int?>(1);

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        var settings = context.Settings;

        //fails here on bad credentials
        var site = await _services.SettingsService.GetSiteInfoAsync(settings, context.CancellationToken);
        context.Site = site;
        // The catalog source is chosen from the detected catalog version and kept on the context
        // alongside the site.
        context.CatalogSource = _services.CatalogSourceFactory.Get(site.CatalogVersion);
        context.Counts = await _services.SettingsService.BuildCountsAsync(site);

        // Clears any HasVariants entry already in the bag, so a value set before this extraction
        // does not carry forward.
        context.Bag.Remove(MigrationContextBag.HasVariants);
        // An empty or null URL leaves whatever URL the run already holds.
        if (!string.IsNullOrEmpty(site.SiteUrl))
        {
            context.Run.SiteUrl = site.SiteUrl;
        }

        foreach (var note in site.Notes)
        {
            await WarnAsync(context, note);
        }

        switch (site.CatalogVersion)
        {
            // Unknown and NotInstalled only produce warnings; extraction goes on in both cases.
            case WixCatalogVersion.Unknown:
                await WarnAsync(context, "Site catalog version could not be determined. Assuming Catalog V3.");
                break;

            case WixCatalogVersion.NotInstalled:
                await WarnAsync(context, "Site has no Wix Catalog application installed; catalog sync steps do not apply to Bookings only or Subscriptions only sites. Use N/A for Not Selected mapping mode.");
                break;

            default:
                await LogAsync(context, MigrationLogLevel.Info, "Site catalog version: " + site.CatalogVersion + (site.CatalogVersionForced ? " (forced by configuration)" : string.Empty));
                break;
        }

        // Only V1 and V3 sites are checked, and only when hidden products are wanted and the site
        // reported them unreadable.
        if (settings.ImportHiddenProducts && site.HiddenProductsReadable is false && site.CatalogVersion is WixCatalogVersion.V1 or WixCatalogVersion.V3)
        {
            await WarnAsync(context, "Site Plugin could not retrieve hidden products. Please make sure that the Site Plugin is a 'public' visibility.");
        }

        if (site.CatalogVersion == WixCatalogVersion.V1)
        {
            // The source key picks the text: the orders fallback, the site default, or any other
            // value, which is reported as the product unit source.
            var weightMessage = site.WeightUnitSource switch
            {
                WixKey.OrdersWeightUnitSource => "Site weight unit " + site.WeightUnit + " was used as a fallback for migrated weights.",
                WixKey.DefaultWeightUnitSource => "Site weight unit " + site.WeightUnit + " was used as default; product weight unit source was not available.",
                _ => "Product weight unit source " + site.WeightUnit + " was used for migrated weights.",
            };

            await LogAsync(context, MigrationLogLevel.Info, weightMessage);
        }

        // A single-language site logs nothing here.
        if (site.Languages.Count > 1)
        {
            await LogAsync(context, MigrationLogLevel.Info, "Site has multiple languages ("
                + string.Join(", ", site.Languages.Select(language => language.Code)) + "); names and descriptions which are not"
                + " translated through property translations will migrate in the primary language.");
        }

        if (site.Labels.Any())
        {
            await LogAsync(context, MigrationLogLevel.Info, "Site defines wix labels, which can be used in converted product and category names: "
                + string.Join(", ", site.Labels.Select(label => label.DisplayName + " => " + label.Key + "")));
        }

        await CheckCurrencyAsync(context, site);

        //advise which selected steps will fail up front instead of mid-run
        var blockedSteps = MigrationSteps.GetSelectableSteps()
            .Where(stepType => MigrationSteps.IsSelectedBySettings(settings, stepType) && MigrationRunService.HasStep(context.Run, stepType))
            .Select(stepType => (stepType, reason: site.GetMissingReason(MigrationSteps.GetRequirements(stepType))))
            .Where(item => !string.IsNullOrEmpty(item.reason))
            .Select(item => item.stepType + " (" + item.reason + ")")
            .ToList();

        // This is informational only; the listed steps stay in the run and this step does not
        // fail.
        if (blockedSteps.Any())
        {
            await LogAsync(context, MigrationLogLevel.Info, "Some selected steps were created but will have no data due to site configuration: " + string.Join(", ", blockedSteps));
        }

        // A dry run writes nothing to the map, but it still logs and fills the context.
        if (!context.IsDryRun)
        {
            //store extracted site info in the map
            var siteInfo = new Dictionary<string, string>
            {
                ["siteId"] = site.SiteId,
                ["siteUrl"] = site.SiteUrl,
                ["catalogVersion"] = site.CatalogVersion.ToString(),
                ["currency"] = site.CurrencyCode,
                ["weightUnit"] = site.WeightUnit,
                ["productUrlPrefix"] = MigrationSettingsService.NormalizePrefix(settings.ProductUrlPrefix, WixMigrationSettings.DefaultProductUrlPrefix),
                ["categoryUrlPrefix"] = MigrationSettingsService.NormalizePrefix(settings.CategoryUrlPrefix, WixMigrationSettings.DefaultCategoryUrlPrefix),
                ["blogPostUrlPrefix"] = MigrationSettingsService.NormalizePrefix(settings.BlogPostUrlPrefix, WixMigrationSettings.DefaultBlogPostUrlPrefix),
            };

            // The site name is used as the slug and the dictionary is stored as its JSON
            // serialization under the SiteInfo key.
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Site, WixKey.SiteInfo, WixKey.SiteInfo, context.StoreId, context.Run.Id,
                slug: site.SiteName, extraJson: System.Text.Json.JsonSerializer.Serialize(siteInfo));
        }

        // With illustrative values this reads like "My Shop / Catalog V3, EUR, kg".
        context.Step.Message = site.SiteName + " / Catalog " + site.CatalogVersion + ", " + site.CurrencyCode + ", " + site.WeightUnit;
        context.Step.Succeeded = 1;
        await EndExtractAsync(context, 1);
    }
}

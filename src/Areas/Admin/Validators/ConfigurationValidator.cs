/*
 * Validates the admin configuration form, with one FluentValidation rule per field built in the
 * constructor and error texts taken from localization resources. Most rules run only at store
 * scope 0, or at a store scope when that field's override flag is set, so values a store inherits
 * are not checked. Site ID and API key are required only as a pair. The ID and URL checks reuse
 * MigrationSettingsService normalization, so a value is judged in its normalized form.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Validators
{
    public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
    {
        public ConfigurationValidator(ILocalizationService localizationService)
        {
            // Chained When calls must all hold, and each one covers every validator before it in
            // the rule; here a site ID is required only once an API key has been entered.
            RuleFor(model => model.SiteId)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.SiteId.Required"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SiteId_OverrideForStore)
                .When(model => !string.IsNullOrWhiteSpace(model.ApiKey));

            // IsGuid sees the output of NormalizeSiteId, so which spellings pass depends on that
            // normalization; blank values skip this rule and are left to the pair rule above.
            RuleFor(model => model.SiteId)
                .Must(siteId => MigrationSettingsService.IsGuid(MigrationSettingsService.NormalizeSiteId(siteId)))
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.SiteId.InvalidFormat"))
                .When(model => !string.IsNullOrWhiteSpace(model.SiteId))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SiteId_OverrideForStore);

            // Mirrors the site ID rule: both fields blank passes, while one filled without the
            // other fails.
            RuleFor(model => model.ApiKey)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.ApiKey.Required"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ApiKey_OverrideForStore)
                .When(model => !string.IsNullOrWhiteSpace(model.SiteId));

            RuleFor(model => model.SiteUrl)
                .Must(url =>
                {
                    // The URL is normalized first, so input that the normalization completes can
                    // still pass the absolute-URI test below.
                    var normalizedUrl = MigrationSettingsService.NormalizeSiteUrl(url);
                    // All three checks must hold: an absolute URI, an http or https scheme in any
                    // letter case, and a host containing a dot; a host of "localhost" or an ftp
                    // scheme therefore fails.
                    return Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri)
                        && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        && uri.Host.Contains('.');
                })
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.SiteUrl.InvalidFormat"))
                .When(model => !string.IsNullOrWhiteSpace(model.SiteUrl))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SiteUrl_OverrideForStore);

            // Both bounds are inclusive: 1 and 8 pass, while 0 and 9 fail.
            RuleFor(model => model.ReadParallelism)
                .InclusiveBetween(1, 8)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.ReadParallelism.Range"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ReadParallelism_OverrideForStore);

            // Unlike the parallelism rules, 0 is accepted here; 10000 is the largest allowed
            // value.
            RuleFor(model => model.RequestDelayMs)
                .InclusiveBetween(0, 10000)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.RequestDelayMs.Range"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.RequestDelayMs_OverrideForStore);

            // Inclusive range, so 499 fails and 500 passes.
            RuleFor(model => model.SlowResponseMs)
                .InclusiveBetween(500, 60000)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.SlowResponseMs.Range"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SlowResponseMs_OverrideForStore);

            RuleFor(model => model.WeightUnit)
                .Must(unit =>
                {
                    // A blank unit passes without further checks.
                    if (string.IsNullOrWhiteSpace(unit))
                    {
                        return true;
                    }
                    // Trimming and lowercasing make " KG " pass, while "lbs" still fails.
                    var normalized = unit.Trim().ToLowerInvariant();
                    return normalized == "lb" || normalized == "kg";
                })
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.WeightUnit.InvalidFormat"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.WeightUnit_OverrideForStore);

            RuleFor(model => model.ImageDownloadParallelism)
                .InclusiveBetween(1, 16)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.ImageDownloadParallelism.Range"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ImageDownloadParallelism_OverrideForStore);

            // Zero is accepted; only negative sizes fail.
            RuleFor(model => model.SkipImagesLargerThanMb)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.SkipImagesLargerThanMb.InvalidFormat"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SkipImagesLargerThanMb_OverrideForStore);

            // Zero passes, so only negative category IDs fail.
            RuleFor(model => model.CategoriesParentCategoryId)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.CategoriesParentCategoryId.InvalidFormat"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.CategoriesParentCategoryId_OverrideForStore);

            // Runs only when the password mode is the fixed-password setting. WithMessageAwait
            // sets the message of MinimumLength, the validator it follows, so a five-character
            // password gets this resource.
            RuleFor(model => model.FixedPassword)
                .NotEmpty()
                .MinimumLength(6)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.FixedPassword.Required"))
                .When(model => model.PasswordModeId == (int)Domain.PasswordMode.FixedPasswordFromSetting)
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.FixedPassword_OverrideForStore);

            // Both dates must be set for the comparison to run; equal dates pass, and a to-date
            // earlier than the from-date fails.
            RuleFor(model => model.OrdersToDate)
                .GreaterThanOrEqualTo(model => model.OrdersFromDate)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.OrdersToDate.InvalidRange"))
                .When(model => model.OrdersFromDate.HasValue)
                .When(model => model.OrdersToDate.HasValue)
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.OrdersToDate_OverrideForStore);

            // Inclusive bounds, so 0 and 100 are both valid percentages.
            RuleFor(model => model.FailOnErrorThresholdPercent)
                .InclusiveBetween(0, 100)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.FailOnErrorThresholdPercent.Range"))
                .When(model => model.ActiveStoreScopeConfiguration == 0 || model.FailOnErrorThresholdPercent_OverrideForStore);

            // From here to the end the rules have no scope condition, so they run at every store
            // scope; for example, 0 or 61 minutes fails.
            RuleFor(model => model.StaleAfterMinutes)
                .InclusiveBetween(1, 60)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.StaleAfterMinutes.Range"));

            RuleFor(model => model.StagingRetentionDays)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.StagingRetentionDays.InvalidFormat"));

            // Inclusive range: a batch size of 0 fails, and 10000 is the largest accepted value.
            RuleFor(model => model.PasswordRecoveryBatchSize)
                .InclusiveBetween(1, 10000)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.PasswordRecoveryBatchSize.Range"));

            RuleFor(model => model.LogRetentionDays)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.WixMigrationToolkit.Fields.LogRetentionDays.InvalidFormat"));
        }
    }
}

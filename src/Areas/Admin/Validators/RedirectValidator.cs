/*
 * Validates an admin redirect form before saving. Each rule reads the bound RedirectModel, and
 * some call MigrationRedirectService to normalize paths, check existing redirects or detect
 * reserved routes. Most rules are guarded by When so that a blank or malformed field reports one
 * error, not several.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// Validator for <see cref="RedirectModel"/>.
/// </summary>
public class RedirectValidator : BaseNopValidator<RedirectModel>
{
    public RedirectValidator(ILocalizationService localizationService, MigrationRedirectService redirectService)
    {
        RuleFor(model => model.SourcePath).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Field.SourcePath.Required"));

        // Trimming first means " /x" passes, while "/" alone fails because the length must be
        // greater than one.
        RuleFor(model => model.SourcePath)
            .Must(path => path.Trim().StartsWith('/') && path.Trim().Length > 1)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Field.SourcePath.Invalid"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath));

        // The store and the model's own Id are passed along with the path, so the lookup can tell
        // this record apart from others.
        RuleFor(model => model.SourcePath)
            .MustAwait(async (model, path) => !await redirectService.PathExistsAsync(model.StoreId, path, model.Id))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Redirects.SourcePath.Duplicate"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath));

        // A target is optional only when FollowEntity is set and NopEntityId is non-zero.
        RuleFor(model => model.TargetUrl).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Field.TargetUrl.Required"))
            .When(model => !model.FollowEntity || model.NopEntityId == 0);

        // Passes when the normalized paths differ, or when the target is an absolute URL. The
        // leading-slash check stops a rooted path such as "/page" from counting as absolute, since
        // Uri.TryCreate can read it as a file URI.
        RuleFor(model => model.TargetUrl)
            .Must((model, target) => !string.Equals(
                    MigrationRedirectService.NormalizePath(target),
                    MigrationRedirectService.NormalizePath(model.SourcePath),
                    StringComparison.OrdinalIgnoreCase)
                || (Uri.TryCreate(target.Trim(), UriKind.Absolute, out _) && !target.Trim().StartsWith('/')))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Redirects.TargetUrl.SelfRedirect"))
            .When(model => !string.IsNullOrWhiteSpace(model.TargetUrl) && !string.IsNullOrWhiteSpace(model.SourcePath));

        // Runs only for paths starting with '/', so a malformed path is reported once, by the
        // format rule.
        RuleFor(model => model.SourcePath)
            .Must(path => !redirectService.IsNopRoute(MigrationRedirectService.ComparablePath(path.Trim())))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Redirects.SourcePath.ReservedByNop"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath) && model.SourcePath.Trim().StartsWith('/'));

        // With prefix matching, a target under the source (source /blog, target /blog/new) would
        // match the rule again. TrimEnd plus "/" treats /blog and /blog/ alike while letting
        // /blogs through.
        RuleFor(model => model.TargetUrl)
            .Must((model, target) => !MigrationRedirectService.NormalizePath(target)
                .StartsWith(MigrationRedirectService.NormalizePath(model.SourcePath).TrimEnd('/') + "/",
                    StringComparison.OrdinalIgnoreCase))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Redirects.TargetUrl.PrefixLoop"))
            .When(model => model.MatchPrefix
                && !string.IsNullOrWhiteSpace(model.TargetUrl)
                && model.TargetUrl.Trim().StartsWith('/')
                && !string.IsNullOrWhiteSpace(model.SourcePath));

        // Only 0, 301 and 302 are accepted.
        RuleFor(model => model.StatusCode)
            .Must(code => code is 0 or 301 or 302)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.WixMigration.Redirects.StatusCode.Invalid"));
    }
}

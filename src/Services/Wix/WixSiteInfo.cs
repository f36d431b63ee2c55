/*
 * Holds what has been gathered about one Wix site and decides whether migration steps whose
 * requirements depend on it can run. GetState resolves one requirement: None always passes,
 * PublicSite depends only on SiteUrl, and every other requirement is looked up in Requirements,
 * falling back to Unknown. Satisfies and SatisfiesAny build on GetState, and GetMissingReason uses
 * SatisfiesAny to decide whether to explain a failure. WixRequirementState.Describe turns each
 * state into the text shown.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;
using LinqToDB;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class WixSiteInfo
{
    public string SiteId { get; set; }
    public string SiteName { get; set; }
    public string SiteUrl { get; set; }
    public string PrimaryUrl { get; set; }
    public IList<string> Urls { get; set; } = [];
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Locale { get; set; }
    public string Language { get; set; }
    public IList<WixLanguage> Languages { get; set; } = [];
    public string TimeZone { get; set; }
    public string CurrencyCode { get; set; }
    public string CurrencySource { get; set; }
    public string BlogPrefix { get; set; } = "blog";
    public WixCatalogVersion CatalogVersion { get; set; }
    public bool CatalogVersionForced { get; set; }
    public string WeightUnit { get; set; }
    public string WeightUnitSource { get; set; }
    public bool? TaxIncludedInPrices { get; set; }
    public bool? HiddenProductsReadable { get; set; }
    public IList<WixLocation> Locations { get; set; } = [];
    public IList<WixLabel> Labels { get; set; } = [];
    public int? ContactsCount { get; set; }
    public int? BlogCategoriesCount { get; set; }
    /// <summary>
    /// Entries keyed by None or PublicSite are never read, because GetState answers those two
    /// before consulting this dictionary.
    /// </summary>
    public IDictionary<StepRequirement, WixRequirementState> Requirements { get; set; } = new Dictionary<StepRequirement, WixRequirementState>();
    public IDictionary<MigrationStepType, int?> Counts { get; set; } = new Dictionary<MigrationStepType, int?>();
    public IList<string> Notes { get; set; } = [];

    public WixRequirementState GetState(StepRequirement requirement)
    {
        if (requirement == StepRequirement.None)
            return new(WixRequirementStatus.Available);

        if (requirement == StepRequirement.PublicSite)
            return string.IsNullOrEmpty(SiteUrl)
                ? new(WixRequirementStatus.NotInstalled, "Public site URL is not configured")
                : new(WixRequirementStatus.Available);

        // A requirement with no entry yields Unknown rather than a failure status.
        return Requirements.TryGetValue(requirement, out var state) ? state : new(WixRequirementStatus.Unknown);
    }

    public bool Satisfies(StepRequirement requirement)
    {
        var status = GetState(requirement).Status;
        // Unknown counts as satisfied, so a requirement that has no recorded state does not block
        // a step; any other status except Available fails.
        return status is WixRequirementStatus.Available
            or WixRequirementStatus.Unknown;
    }

    public bool SatisfiesAny(IEnumerable<StepRequirement> requirements)
    {
        var list = requirements?.ToList() ?? [];

        // A null or empty list passes; otherwise one satisfied requirement is enough.
        return list.Count == 0 || list.Any(Satisfies);
    }

    public string GetMissingReason(IEnumerable<StepRequirement> requirements)
    {
        var list = requirements?.ToList() ?? [];

        // Returns null when the requirements pass; otherwise every requirement is listed. For
        // example, [PublicSite] with an empty SiteUrl gives "PublicSite: Public site URL is not
        // configured".
        return SatisfiesAny(list)
            ? null
            : string.Join(" + ", list.Select(requirement => $"{requirement}: {GetState(requirement).Describe()}"));
    }
}

public record WixRequirementState(WixRequirementStatus Status, string Message = null)
{
    /// <summary>
    /// PermissionMissing appends the message in parentheses, NotInstalled replaces its default text
    /// with the message, and Error always prefixes "Error: " even when the message is empty.
    /// </summary>
    public string Describe() => Status switch
    {
        WixRequirementStatus.Available => "Available",
        WixRequirementStatus.PermissionMissing => "API permission missing" + (string.IsNullOrEmpty(Message) ? string.Empty : $" ({Message})"),
        WixRequirementStatus.NotInstalled => string.IsNullOrEmpty(Message) ? "App is not installed" : Message,
        WixRequirementStatus.Error => $"Error: {Message}",
        _ => string.IsNullOrEmpty(Message) ? "Unknown" : $"Unknown ({Message})"
    };
}

public record WixLanguage(string Code, string Locale, bool IsPrimary);

public record WixLocation(string Id, string Name, bool IsDefault);

public record WixLabel(string Key, string DisplayName, string Type);

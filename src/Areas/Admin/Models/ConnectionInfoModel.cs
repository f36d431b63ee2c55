using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Result of testing a Wix connection.
/// </summary>
public record ConnectionInfoModel : BaseNopModel
{
    /// <summary>
    /// When false, Error holds the message and the site fields below may be unset.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>Message when Success is false.</summary>
    public string Error { get; set; }

    public string SiteName { get; set; }

    public string SiteId { get; set; }

    public string SiteUrl { get; set; }

    public bool SiteUrlFilled { get; set; }

    /// <summary>
    /// The nopCommerce store the imports will write to.
    /// </summary>
    public string TargetStoreName { get; set; }

    /// <summary>
    /// The Wix Stores catalog version used for products and collections.
    /// </summary>
    public string CatalogVersion { get; set; }

    /// <summary>
    /// True when the catalog version was explicitly chosen in the plugin settings.
    /// </summary>
    public bool CatalogVersionForced { get; set; }

    /// <summary>
    /// The code that CurrencyExistsInNop is checked for; it is kept apart from
    /// NopPrimaryCurrencyCode, so the two can differ.
    /// </summary>
    public string CurrencyCode { get; set; }

    /// <summary>
    /// The nopCommerce primary store currency code.
    /// </summary>
    public string NopPrimaryCurrencyCode { get; set; }

    /// <summary>
    /// True when <see cref="CurrencyCode"/> is known to nopCommerce.
    /// </summary>
    public bool CurrencyExistsInNop { get; set; }

    /// <summary>
    /// The unit Wix product weights are declared in.
    /// </summary>
    public string WeightUnit { get; set; }

    /// <summary>
    /// Where <see cref="WeightUnit"/> came from.
    /// </summary>
    public string WeightUnitSource { get; set; }

    /// <summary>
    /// The site's language setting, when available.
    /// </summary>
    public string Languages { get; set; }

    /// <summary>
    /// The site's time zone, when available.
    /// </summary>
    public string TimeZone { get; set; }

    /// <summary>
    /// The site's business locations.
    /// </summary>
    public IList<string> Locations { get; set; } = new List<string>();

    /// <summary>
    /// The result of checking each step's requirements against the connection.
    /// </summary>
    public IList<ConnectionRequirementModel> Requirements { get; set; } = new List<ConnectionRequirementModel>();

    public bool HasMissingPermissions { get; set; }

    /// <summary>
    /// Migration steps that are unavailable with the current connection.
    /// </summary>
    public IList<string> UnavailableSteps { get; set; } = new List<string>();

    /// <summary>
    /// For the steps in <see cref="UnavailableSteps"/>, the reason they are unavailable,
    /// keyed by the step's type value.
    /// </summary>
    public IDictionary<int, string> UnavailableStepReasons { get; set; } = new Dictionary<int, string>();

    /// <summary>
    /// This list and the other collections start empty rather than null, so a failed check can
    /// still be shown without null checks.
    /// </summary>
    public IList<ConnectionCountModel> Counts { get; set; } = new List<ConnectionCountModel>();

    public IList<string> Warnings { get; set; } = new List<string>();

    /// <summary>
    /// This is in UTC. If it is never assigned it stays DateTime.MinValue.
    /// </summary>
    public DateTime CheckedOnUtc { get; set; }
}

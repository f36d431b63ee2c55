using MelveVo.Plugin.Misc.WixMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// The state of one run that the engine, the migrators and the undo and clear services share
/// </summary>
public class MigrationContext
{
    #region Properties

    /// <summary>The run being executed</summary>
    public MigrationRun Run { get; set; }

    /// <summary>The settings of the run: the store settings overlaid with the run's options snapshot</summary>
    public WixMigrationSettings Settings { get; set; }

    /// <summary>Cancelled when the run lock is cancelled or the host stops</summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>The store the run migrates into</summary>
    public int StoreId => Run.StoreId;

    /// <summary>The step being executed</summary>
    public MigrationStep Step { get; set; }

    /// <summary>The steps of the run by type</summary>
    public IDictionary<MigrationStepType, MigrationStep> Steps { get; } = new Dictionary<MigrationStepType, MigrationStep>();

    /// <summary>The target store</summary>
    public Store TargetStore { get; set; }

    /// <summary>All languages of the host</summary>
    public IList<Language> Languages { get; set; } = [];

    /// <summary>The target store's default language</summary>
    public Language DefaultLanguage { get; set; }

    /// <summary>The host's primary store currency</summary>
    public Currency PrimaryCurrency { get; set; }

    /// <summary>The nop currency that matches the Wix site's currency</summary>
    public Currency SiteCurrency { get; set; }

    /// <summary>What the Site step read of the Wix site</summary>
    public WixSiteInfo Site { get; set; }

    /// <summary>The catalog source of the site's catalog version</summary>
    public IWixCatalogSource CatalogSource { get; set; }

    /// <summary>The site's catalog version, Unknown until the Site step has read it</summary>
    public WixCatalogVersion CatalogVersion => Site?.CatalogVersion ?? WixCatalogVersion.Unknown;

    /// <summary>The source counts per step that the Site step read</summary>
    public IList<ConnectionCountModel> Counts { get; set; } = [];

    /// <summary>Whether the run only extracts (preview) and writes nothing to nop</summary>
    public bool IsDryRun => Run.Mode == MigrationRunMode.Preview;

    /// <summary>Values shared by the steps of the run</summary>
    public IDictionary<string, object> Bag { get; } = new Dictionary<string, object>();

    /// <summary>Keys of the messages already logged once in this run</summary>
    public ISet<string> WarnedOnce { get; } = new HashSet<string>();

    /// <summary>When the run last wrote its heartbeat</summary>
    public DateTime LastHeartbeatUtc { get; set; }

    /// <summary>When the run last read its pause and cancel requests</summary>
    public DateTime LastRequestCheckUtc { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the source count of a step as the Site step read it
    /// </summary>
    public (int? Total, bool AtLeast) GetCount(MigrationStepType stepType)
    {
        var count = Counts.FirstOrDefault(item => item.StepTypeId == (int)stepType);
        return (count?.Count, count?.AtLeast ?? false);
    }

    /// <summary>
    /// Gets a value of the run's bag, creating it on first use
    /// </summary>
    public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory)
    {
        if (Bag.TryGetValue(key, out var value) && value is T existing)
            return existing;

        var created = await factory();
        Bag[key] = created;
        return created;
    }

    #endregion
}

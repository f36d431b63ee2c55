/*
 * Carries shared settings and site data for a catalog run and forwards warnings to an optional
 * async sink, at most once per key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class WixCatalogContext
{
    public WixMigrationSettings Settings { get; set; }
    public WixSiteInfo Site { get; set; }

    // Non-fatal logging sink.
    public Func<string, Task> WarnAsync { get; set; }

    // De-dupe tracker (to avoid flooding logs)
    public HashSet<string> Warned { get; } = new(StringComparer.Ordinal);

    public async Task WarnOnceAsync(string key, string message)
    {
        if (WarnAsync == null)
            return;

        // Add returns false for an already seen key, so its repeat is suppressed.
        if (Warned.Add(key))
            await WarnAsync(message);
    }
}

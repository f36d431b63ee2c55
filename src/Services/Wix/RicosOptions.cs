/*
 * Plain settings: a hosted-video switch, a product URL function, and sanitizing, on by default.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class RicosOptions
{
    public bool HostedVideosAsLinks { get; set; }
    public Func<string, string> ProductUrl { get; set; }
    public bool SanitizeHtml { get; set; } = true;
}

/*
 * Carries the output HTML, which starts empty, plus notes keyed case-sensitively and a set of
 * unknown type names compared ignoring case.
 */
namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public class RicosResult
{
    public string Html { get; set; } = string.Empty;

    public IDictionary<string, string> Notes { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public ISet<string> UnknownTypes { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

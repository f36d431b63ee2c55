/*
 * Supplies a source-generated, case-insensitive regex that matches type names of validators.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit;

internal static partial class RegexPatterns
{
    /// <summary>
    /// The regex is unanchored, so it matches when this prefix appears anywhere in a name with
    /// "Validator" somewhere after it.
    /// </summary>
    [GeneratedRegex("Nop.Plugin.Misc.WixMigrationTool.*Validator", RegexOptions.IgnoreCase)]
    internal static partial Regex ValidatorTypeNameRegex();
}

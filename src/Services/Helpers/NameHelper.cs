namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// Splits full names into first and last name; addresses may carry only a full name.
/// </summary>
public static class NameHelper
{
    /// <summary>The first space splits it; without one the whole name is the first name.</summary>
    public static (string First, string Last) Split(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return (null, null);

        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? (parts[0], parts[1]) : (parts[0], null);
    }

    /// <summary>The first value with content, trimmed; null when all are empty.</summary>
    public static string FirstNotEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    public static string OrDash(string value) => !string.IsNullOrWhiteSpace(value) ? value.Trim() : "–";
}

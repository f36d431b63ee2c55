using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Reads values from Wix JSON at dotted paths with array indexes ("items[0].image.url"). A default
/// element, an absent value, a JSON null or a value of the wrong kind all read as missing.
/// </summary>
public static class WixJson
{
    #region Utilities

    /// <summary>Steps into one property name or array index; null when it is not there.</summary>
    private static JsonElement? Step(JsonElement element, string name, int? index)
    {
        if (index is null)
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) ? property : null;

        return element.ValueKind == JsonValueKind.Array && index.Value >= 0 && index.Value < element.GetArrayLength()
            ? element[index.Value]
            : null;
    }

    /// <summary>Resolves a dotted path, or null when any part of it is missing.</summary>
    private static JsonElement? Resolve(JsonElement element, string path)
    {
        JsonElement? current = element.ValueKind == JsonValueKind.Undefined ? null : element;

        foreach (var segment in (path ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bracket = segment.IndexOf('[');
            var name = bracket < 0 ? segment : segment[..bracket];

            if (name.Length > 0 && current is { } parent)
                current = Step(parent, name, null);

            while (bracket >= 0 && current is { } array)
            {
                var close = segment.IndexOf(']', bracket);
                if (close < 0 || !int.TryParse(segment[(bracket + 1)..close], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                    return null;

                current = Step(array, null, index);
                bracket = segment.IndexOf('[', close);
            }

            if (current is null)
                return null;
        }

        return current;
    }

    private static decimal? ToDecimal(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
        JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
        _ => null
    };

    #endregion

    #region Methods

    /// <summary>Parses JSON text into a detached root element; throws <see cref="JsonException"/> on bad input.</summary>
    public static JsonElement Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>The node at the path, or null when it is absent or JSON null.</summary>
    public static JsonElement? Get(JsonElement element, string path) =>
        Resolve(element, path) is { ValueKind: not JsonValueKind.Null } value ? value : null;

    /// <summary>Whether a non-null node is at the path.</summary>
    public static bool TryGet(JsonElement element, string path, out JsonElement value)
    {
        value = Get(element, path) ?? default;
        return value.ValueKind != JsonValueKind.Undefined;
    }

    /// <summary>The string at the path; numbers and booleans give their JSON text; anything else null.</summary>
    public static string Str(JsonElement element, string path) => Get(element, path) is not { } value
        ? null
        : value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };

    /// <summary>The items of the array at the path; empty when it is absent or not an array.</summary>
    public static IList<JsonElement> Nodes(JsonElement element, string path) =>
        Get(element, path) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>The items of the array at the path, as <see cref="Nodes"/> reads them.</summary>
    public static IEnumerable<JsonElement> Arr(JsonElement element, string path) => Nodes(element, path);

    /// <summary>The strings of the array at the path, or the one string there; empty when there is none.</summary>
    public static IList<string> Strings(JsonElement element, string path)
    {
        if (Get(element, path) is { ValueKind: JsonValueKind.String } single)
            return new List<string> { single.GetString() };

        return Nodes(element, path).Select(item => Str(item, null)).Where(text => text != null).ToList();
    }

    /// <summary>The boolean at the path (JSON true/false or "true"/"false"), or null.</summary>
    public static bool? BoolN(JsonElement element, string path) => Get(element, path) is not { } value
        ? null
        : value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var flag) => flag,
            _ => null
        };

    /// <summary>The boolean at the path, or the default when there is none.</summary>
    public static bool Bool(JsonElement element, string path, bool defaultValue = false) => BoolN(element, path) ?? defaultValue;

    /// <summary>The whole number at the path (a JSON number or numeric text), or null.</summary>
    public static int? Int(JsonElement element, string path) =>
        Get(element, path) is { } value && ToDecimal(value) is { } number && number >= int.MinValue && number <= int.MaxValue
            ? (int)decimal.Truncate(number)
            : null;

    /// <summary>The decimal at the path (a JSON number or invariant numeric text), or null.</summary>
    public static decimal? Dec(JsonElement element, string path) => Get(element, path) is { } value ? ToDecimal(value) : null;

    /// <summary>The money amount at the path: a number, numeric text or an object holding "amount"; or null.</summary>
    public static decimal? MoneyN(JsonElement element, string path) => Get(element, path) is { } value
        ? value.ValueKind == JsonValueKind.Object ? Dec(value, "amount") : ToDecimal(value)
        : null;

    /// <summary>The money amount at the path, as <see cref="MoneyN"/> reads it, or 0.</summary>
    public static decimal Money(JsonElement element, string path) => MoneyN(element, path) ?? 0m;

    /// <summary>The ISO date text at the path as a UTC date, or null.</summary>
    public static DateTime? Date(JsonElement element, string path) =>
        DateTime.TryParse(Str(element, path), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : null;

    /// <summary>The Unix time in milliseconds at the path as a UTC date, or null.</summary>
    public static DateTime? EpochMs(JsonElement element, string path) =>
        Dec(element, path) is { } milliseconds && milliseconds >= -62135596800000m && milliseconds <= 253402300799999m
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds).UtcDateTime
            : null;

    #endregion
}

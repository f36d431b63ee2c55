using System.Globalization;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// Money arithmetic. Money is stored with four decimals.
/// </summary>
public static class MoneyHelper
{
    /// <summary>Rounds a money amount for storage, at nopCommerce's four-decimal precision.</summary>
    public static decimal Round(decimal amount) =>
        Math.Round(amount, 4, MidpointRounding.AwayFromZero);

    /// <summary>Parses a rate or amount string; null for anything unparseable.</summary>
    public static decimal? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>The amount converted into the primary currency by the exchange rate; a zero rate keeps the amount.</summary>
    public static decimal ToPrimary(decimal amount, decimal rate) =>
        Round(rate == 0 ? amount : amount * rate);

    /// <summary>Money formatted for notes, followed by the currency code.</summary>
    public static string Format(decimal amount, string currencyCode) =>
        $"{amount.ToString("0.00000000", CultureInfo.InvariantCulture)} {currencyCode}".Trim();
}

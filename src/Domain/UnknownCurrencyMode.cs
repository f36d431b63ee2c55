namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Currency when Wix ISO code does not match an nop row.
/// </summary>
public enum UnknownCurrencyMode
{
    /// <summary>
    /// Use primary currency with rate 1 (single-currency safe default).
    /// </summary>
    UsePrimaryRate1 = 0,

    /// <summary>
    /// Insert a new Currency by ISO code then set rate to 1.
    /// </summary>
    CreateCurrency = 10,

    /// <summary>
    /// Fail the customers/currency pre-step (skip customer rows).
    /// </summary>
    FailStep = 20
}

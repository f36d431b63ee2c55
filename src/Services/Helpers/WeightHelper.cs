using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// Wix weights are declared in a unit (kilograms or pounds) and need converting into the store's base
/// weight; Wix provides no conversion table, only the units.
/// </summary>
public class WeightHelper
{
    private static readonly Dictionary<string, decimal> _kilogramsPerUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        [WixMigrationDefaults.WeightUnitKilogram] = 1m,
        ["KILOGRAM"] = 1m,
        ["KILOGRAMS"] = 1m,
        ["POUND"] = 0.45359237m,
        ["POUNDS"] = 0.45359237m,
        ["LB"] = 0.45359237m
    };

    private static readonly Dictionary<string, decimal> _kilogramsPerBaseUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KILOGRAM"] = 1m,
        ["KILOGRAMS"] = 1m,
        ["GRAMS"] = 0.001m,
        ["GRAM"] = 0.001m,
        ["GRAMME"] = 0.001m,
        ["POUND"] = 0.45359237m,
        ["POUNDS"] = 0.45359237m,
        ["OUNCE"] = 0.028349523125m,
        ["OUNCES"] = 0.028349523125m
    };

    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;
    private decimal? _baseWeightMultiplier;
    private bool _baseWeightLookedUp;

    public WeightHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    /// <summary>
    /// Kilograms per one base weight unit, looked up once: from the base weight's keyword when it is
    /// known, otherwise from the kilogram measure's ratio; null when neither is available, in which case
    /// the value is taken over without conversion.
    /// </summary>
    protected async Task<decimal?> GetKilogramsPerBaseUnitAsync()
    {
        if (_baseWeightLookedUp)
            return _baseWeightMultiplier;

        _baseWeightLookedUp = true;

        var baseWeight = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
        if (baseWeight is not null && !string.IsNullOrEmpty(baseWeight.SystemKeyword) &&
            _kilogramsPerBaseUnit.TryGetValue(baseWeight.SystemKeyword, out var multiplier))
            return _baseWeightMultiplier = multiplier;

        var kilogram =
            await _measureService.GetMeasureWeightBySystemKeywordAsync(WixMigrationDefaults.KilogramSystemKeyword);

        return _baseWeightMultiplier = kilogram is not null && kilogram.Ratio > 0 ? kilogram.Ratio : null;
    }

    /// <summary>
    /// Converts a value in the given unit into the store's base weight unit; the flag reports whether the
    /// conversion applied, false meaning the value was taken over without conversion.
    /// </summary>
    public virtual async Task<(decimal Weight, bool Converted)> ToBaseWeightAsync(decimal value, string unit)
    {
        if (value == 0)
            return (0, true);

        if (string.IsNullOrEmpty(unit) || !_kilogramsPerUnit.TryGetValue(unit, out var kilogramsPerUnit))
            return (MoneyHelper.Round(value), false);

        var kilogramsPerBaseUnit = await GetKilogramsPerBaseUnitAsync();
        if (kilogramsPerBaseUnit is null || kilogramsPerBaseUnit.Value <= 0)
            return (MoneyHelper.Round(value), false);

        return (MoneyHelper.Round(value * kilogramsPerUnit / kilogramsPerBaseUnit.Value), true);
    }
}

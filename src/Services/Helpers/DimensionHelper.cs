using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// The single owner of unit conversion onto the store's base dimension.
/// </summary>
public class DimensionHelper
{
    /// <summary>MeasureService.</summary>
    protected readonly IMeasureService _measureService;

    /// <summary>MeasureSettings.</summary>
    protected readonly MeasureSettings _measureSettings;

    private decimal? _metersPerBaseUnit;
    private bool _metersPerBaseResolved;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="measureService">MeasureService.</param>
    /// <param name="measureSettings">MeasureSettings.</param>
    public DimensionHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    /// <summary>
    /// Resolves (once) how many meters one base-dimension unit is worth.
    /// </summary>
    /// <returns>Task whose result is the meters per base unit; null if not resolvable.</returns>
    protected async Task<decimal?> GetMetersPerBaseUnitAsync()
    {
        if (_metersPerBaseResolved)
        {
            return _metersPerBaseUnit;
        }
            
        _metersPerBaseResolved = true;

        var baseDimension = await _measureService.GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId);

        if (baseDimension != null && !string.IsNullOrEmpty(baseDimension.SystemKeyword) 
            && LengthBase.TryGetValue(baseDimension.SystemKeyword, out var perUnit))
        {
            _metersPerBaseUnit = perUnit;

            return perUnit;
        }

        var lengthDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync("meters");

        if (lengthDimension != null && lengthDimension.Ratio > 0)
        {
            _metersPerBaseUnit = lengthDimension.Ratio;
        }

        return _metersPerBaseUnit;
    }

    /// <summary>
    /// Converts a dimension value from a known submitted unit onto the length base dimension;
    /// an unknown or empty unit is a verbatim best-effort.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="unit">Unit.</param>
    /// <returns>Task whose result is the converted value and whether the unit was recognized.</returns>
    public virtual async Task<(decimal Value, bool Recognized)> ToBaseDimensionAsync(decimal value, string unit)
    {
        if (value == 0)
        { 
            return (0, true);
        }            

        if (string.IsNullOrEmpty(unit) || !LengthUnitsToMeters.TryGetValue(
            unit, out var metersPerUnit))
        {
            return (MoneyHelper.Round(value), false);
        }

        var metersPerBase = await GetMetersPerBaseUnitAsync();
        
        return !metersPerBase.HasValue || metersPerBase.Value <= 0 
            ? (MoneyHelper.Round(value), false) 
            : (MoneyHelper.Round(value * metersPerUnit / metersPerBase.Value), true);
    }

    private static readonly Dictionary<string, decimal> LengthUnitsToMeters = 
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["METER"] = 1m,
        ["CM"] = 0.01m,
        ["MM"] = 0.001m,
        ["INCH"] = 0.0254m,
        ["FEET"] = 0.3048m
    };

    private static readonly Dictionary<string, decimal> LengthBase = 
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["m"] = 1m, 
        ["meter"] = 1m, 
        ["cm"] = 0.01m, 
        ["centimeter"] = 0.01m, 
        ["mm"] = 0.001m,
        ["millimeter"] = 0.001m, 
        ["in"] = 0.0254m, 
        ["inch"] = 0.0254m, 
        ["ft"] = 0.3048m, 
        ["yd"] = 0.9144m
    };
}

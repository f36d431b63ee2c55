// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Currency : BaseEntity
{
    public string Name { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Rate { get; set; }

    public string DisplayLocale { get; set; }

    public string CustomFormatting { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public int RoundingTypeId { get; set; }

    public RoundingType RoundingType
    {
        get => (RoundingType)RoundingTypeId;
        set => RoundingTypeId = (int)value;
    }
}

/// <summary>
/// nopCommerce declares more rounding types; this stub names only the default, so any other stored
/// id still casts but has no name here.
/// </summary>
public enum RoundingType
{
    Rounding001 = 0
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}

public class Country : BaseEntity
{
    public string TwoLetterIsoCode { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }

    public string Name { get; set; }

    public string Abbreviation { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

public class MeasureSettings : ISettings
{
    public int BaseDimensionId { get; set; }

    public int BaseWeightId { get; set; }
}

public class MeasureDimension : BaseEntity
{
    public string SystemKeyword { get; set; }

    public decimal Ratio { get; set; }
}

public class MeasureWeight : BaseEntity
{
    public string SystemKeyword { get; set; }

    public decimal Ratio { get; set; }
}

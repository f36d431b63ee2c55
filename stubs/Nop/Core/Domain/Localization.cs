// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity
{
    public string Name { get; set; }

    public bool Published { get; set; }

    public string UniqueSeoCode { get; set; }

    public string LanguageCulture { get; set; }
}

/// <summary>
/// Unlike nopCommerce's row, this one has no language, key or value.
/// </summary>
public class LocalizedProperty : BaseEntity
{
    public string LocaleKeyGroup { get; set; }

    public int EntityId { get; set; }
}

public class LocalizationSettings : ISettings
{
    public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
}

public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}

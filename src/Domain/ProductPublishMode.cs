namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Visibility on nop products (Wix Add local inventory — visible field).
/// </summary>
public enum ProductPublishMode
{
    /// <summary>Use Wix draft/visible flags as-is.</summary>
    AsInWix = 0,

    /// <summary>Import everything not published (visible=false), matches Wix default agent behavior.</summary>
    AllUnpublished = 10,

    /// <summary>Force visible=true on all imported products.</summary>
    AllPublished = 20
}

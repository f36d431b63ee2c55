namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Which CRM contacts to migrate (Manage Contacts scope).
/// </summary>
public enum ContactsMode
{
    /// <summary>
    /// Zero is the default for an unset setting, so no contacts migrate unless a mode is chosen.
    /// </summary>
    None = 0,

    /// <summary>Only contacts already linked to Wix members as customers.</summary>
    Customers = 10,

    /// <summary>List all Wix contacts (not only members/customers).</summary>
    All = 20
}

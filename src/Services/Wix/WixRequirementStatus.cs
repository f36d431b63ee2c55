namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Result of probing Stores APIs over authenticated HTTP (not unauthenticated public GET).
/// </summary>
public enum WixRequirementStatus
{
    /// <summary>
    /// Zero is the default, so a requirement that has not been probed never reads as Available.
    /// </summary>
    Unknown = 0,
    Available = 1,
    PermissionMissing = 2,
    NotInstalled = 3,
    Error = 4
}

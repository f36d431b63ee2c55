namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

/// <summary>
/// Credential handling for migrated users.
/// Default is fully automatic: random password + queued password-recovery email.
/// </summary>
public enum PasswordMode
{
    /// <summary>
    /// Random nop password, no email. Requires identity verified for login.
    /// </summary>
    RandomPasswordNoEmail = 0,

    /// <summary>
    /// Random password + QueuedEmail PasswordRecovery; generates recovery token (default, hands-off).
    /// </summary>
    RandomPasswordAndQueuePasswordRecovery = 10,

    /// <summary>
    /// Same fixed admin-provided password for every migrated user; users log in without email verification.
    /// </summary>
    FixedPasswordFromSetting = 20
}

/*
 * Constant key strings that callers pass to the settings lookup, grouped by concern: lockout,
 * session, password hashing, cleanup, audit logging and login switches.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

public class SettingsRegistry
{
    // Security
    public const string UAC_MaxFailedLoginAttempts = "UAC.MaxFailedLoginAttempts";

    // Lockout Settings
    public const string UAC_LockoutDuration = "UAC.LockoutDuration";

    public const string UAC_SessionLifetime = "UAC.SessionLifetime";

    // PWHashing
    public const string UAC_PasswordHashVersion     = "UAC.PasswordHashVersion";
    /// <summary>
    /// The key text itself carries this spelling, so the lookup requests exactly this name; the
    /// constant can be renamed without changing the key.
    /// </summary>
    public const string UAC_PasswordHashV1_Itterations = "UAC.PasswordHashV1.Itterations";

    public const string UAC_CleanupInterval = "UAC.CleanupInterval";

    /// <summary>
    /// This is a different key from UAC.Login.Enabled below.
    /// </summary>
    public const string UAC_AuditLogging_Login_Enabled = "UAC.AuditLogging.Login.Enabled";

    /// <summary>
    /// The key text uses AnonLogin, not AnonymousLogin as in the constant name.
    /// </summary>
    public const string UAC_AuditLogging_AnonymousLogin_Enabled = "UAC.AuditLogging.AnonLogin.Enabled";

    // Non Authorised Access Handling
    public const string UAC_Login_Enabled            = "UAC.Login.Enabled";
    /// <summary>
    /// The key shortens this to AnonLogin, like the audit key above.
    /// </summary>
    public const string UAC_AnonymousLogin_Enabled = "UAC.AnonLogin.Enabled";
}

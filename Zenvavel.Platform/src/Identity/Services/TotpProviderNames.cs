namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The names Identity's own two-factor pipeline uses for its proof shapes.
/// </summary>
/// <remarks>
/// The value below is the same string used both at registration and on any
/// completed session identity.
/// </remarks>
internal static class TotpProviderNames
{
    /// <summary>
    /// The same string is used at registration and on completed sessions. Renaming it leaves
    /// existing sessions carrying a name that is no longer recognised.
    /// </summary>
    public const string RecoveryCode = "ZenvavelRecoveryCode";
}

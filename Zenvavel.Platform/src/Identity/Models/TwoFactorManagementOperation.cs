namespace Zenvavel.Platform.Features.Identity.Models;

/// <summary>
/// The mutations a signed-in user can make to the proof on their own account.
/// </summary>
/// <remarks>
/// Kept apart from the sign-in failures on purpose: the callers are management
/// pages rather than the login ceremony. A failed confirmation and a failed
/// sign-in differ in what the user did and in what they can do next.
/// </remarks>
public enum TwoFactorManagementOperation
{
    /// <summary>
    /// The numbers are explicit, so reordering or inserting members never changes what a stored or
    /// sent value means.
    /// </summary>
    RegenerateRecoveryCodes = 0,
    ReplaceAuthenticator = 1,
    Disable = 2,
}

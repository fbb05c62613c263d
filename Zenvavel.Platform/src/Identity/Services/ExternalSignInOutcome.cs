namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>The branch an external sign-in attempt took while reaching a decision.</summary>
public enum ExternalSignInOutcome
{
    /// <summary>
    /// There are no explicit values. Inserting a member renumbers every later one, so never persist
    /// these as integers.
    /// </summary>
    SignedIn,
    Registered,
    Linked,
    Failed,
}

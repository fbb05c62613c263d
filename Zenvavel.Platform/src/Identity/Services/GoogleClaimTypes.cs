namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Claim keys that this integration may promote from an external sign-in result
/// onto a local account.
/// </summary>
/// <remarks>
/// Restricted to exactly what linking may record — no authorisation-relevant
/// claim is reachable through this list. Those are the claims that may not be
/// taken on the selecting client's word at all. A new provider may add only the
/// keys it trusts. This class belongs with that provider rather than with sign-in.
/// </remarks>
internal static class GoogleClaimTypes
{
    /// <summary>The address is relayed rather than being proof that it exists.</summary>
    public const string EmailVerified = "urn:google:email_verified";

    /// <summary>May be withheld, and withholding it fails nothing.</summary>
    public const string Picture = "urn:google:picture";
}

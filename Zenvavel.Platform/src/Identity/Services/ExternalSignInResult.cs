using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>What an external sign-in decided: the branch taken, the account on success, or the message on failure.</summary>
public sealed record ExternalSignInResult(
    ExternalSignInOutcome Outcome,
    AppUser? User,
    string? ErrorMessage,
    bool NeedsProfileCompletion)
{
    /// <summary>Only a success carries a user.</summary>
    public bool Succeeded => Outcome != ExternalSignInOutcome.Failed && User is not null;
}

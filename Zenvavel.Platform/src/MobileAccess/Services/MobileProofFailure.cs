namespace Zenvavel.Platform.Features.MobileAccess.Services;

/// <summary>Why a proof was refused.</summary>
/// <remarks>
/// Internal only. The response on the wire is one uniform code for all of these,
/// so this is about being able to *say* what happened in the logs, which no
/// attacker reads.
/// </remarks>
public enum MobileProofFailure
{
    /// <summary>
    /// These names exist for logs only. Every member maps to one uniform code on the wire.
    /// </summary>
    Missing,
    Malformed,
    UnsupportedAlgorithm,
    BadSignature,
    WrongTarget,
    Expired,
    Replayed,
    WrongBinding,
}

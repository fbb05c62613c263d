namespace Zenvavel.Platform.Features.MobileAccess.Security;

/// <summary>
/// Machine-readable codes on refused native requests, so the application can
/// branch without parsing prose.
/// </summary>
/// <remarks>
/// Distinguishing "re-pair" from "try again" is the difference between a clean app and a
/// confused one, and the two need different responses from the person holding the phone.
/// </remarks>
public static class MobileErrorCodes
{
    /// <summary>Mobile access is switched off on this site.</summary>
    public const string Disabled = "mobile_disabled";

    /// <summary>The pairing code is wrong, expired, or already spent.</summary>
    public const string PairingCodeInvalid = "pairing_code_invalid";

    /// <summary>The request carried no device proof at all.</summary>
    public const string ProofRequired = "device_proof_required";

    /// <summary>The device has been revoked or was not issued to this user.</summary>
    public const string DeviceRevoked = "device_revoked";

    /// <summary>The bearer is authentic but the mirrored permissions forbid this.</summary>
    public const string NotPermitted = "mobile_not_permitted";

    /// <summary>The bearer is too old to authorise another request.</summary>
    public const string SessionEnded = "session_ended";
}

/*
 * Verifies incoming signal bodies as raw bytes and signs response bodies, returning the signature
 * with a Unix timestamp.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteSignalVerifier
{
    bool CanReceiveSignals { get; }

    bool IsSignalPathToken(string token);

    VerifiedSignal? Verify(byte[] body);

    (long TimestampUnix, string Signature) SignResponse(byte[] body);
}

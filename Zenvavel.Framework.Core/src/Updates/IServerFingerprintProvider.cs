/*
 * Exposes this server's fingerprint, a legacy variant, server info and a matcher for candidates.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface IServerFingerprintProvider
{
    string Fingerprint { get; }

    string LegacyFingerprint { get; }

    string ServerInfo { get; }

    bool Matches(string? candidate);
}

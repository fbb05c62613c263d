namespace Zenvavel.Framework.Core.Updates;

public interface IUpdateTrustAnchor
{
    /// <summary>The trusted signing key, or null when none is trusted.</summary>
    string? SigningPublicKeyPem { get; }

    bool VerifyHash(byte[] hash, byte[] signature);
}

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// A developer's public key the host accepts module seals from. <see cref="IsMachineLocal"/> marks this
/// machine's own development key, which is never written to configuration.
/// </summary>
public sealed record DeveloperSigningKey(string Label, string PublicKeyPem, string Fingerprint, bool IsMachineLocal);

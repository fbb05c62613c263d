namespace Zenvavel.Framework.Core.Api;

/// <summary>The state of the token-signing key.</summary>
/// <param name="IsEphemeral">The key was generated at start-up and is lost on restart.</param>
/// <param name="AcceptsPreviousKey">Tokens signed with the key before the last rotation are still accepted.</param>
/// <param name="RotatedOnUtc">When the key was last rotated, if ever.</param>
public sealed record ApiSigningKeyStatus(bool IsEphemeral, bool AcceptsPreviousKey, DateTimeOffset? RotatedOnUtc);

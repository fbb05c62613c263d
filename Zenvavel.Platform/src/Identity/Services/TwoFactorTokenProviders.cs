/*
 * Plugs authenticator-code and recovery-code checks into ASP.NET Core Identity as two-factor token
 * providers, each delegating verification and availability to the shared TotpCredentialStore.
 * Neither one generates tokens: GenerateAsync returns an empty string in both.
 */
using Microsoft.AspNetCore.Identity;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Provider used only by the explicit TOTP validator.</summary>
internal sealed class ZenvavelTotpTokenProvider : IUserTwoFactorTokenProvider<AppUser>
{
    private readonly TotpCredentialStore _credentials;

    public ZenvavelTotpTokenProvider(TotpCredentialStore credentials) => _credentials = credentials;

    public Task<string> GenerateAsync(string purpose, UserManager<AppUser> manager, AppUser user)
        => Task.FromResult(string.Empty);

    /// <summary>
    /// Any purpose other than "TwoFactor" is rejected before the store is consulted. A token counts
    /// only when the store returns Accepted, so any other result gives false.
    /// </summary>
    public async Task<bool> ValidateAsync(string purpose, string token, UserManager<AppUser> manager, AppUser user)
        => string.Equals(purpose, "TwoFactor", StringComparison.Ordinal)
           && await _credentials.VerifyAuthenticatorAsync(user.Id, token).ConfigureAwait(false)
               == TotpVerificationResult.Accepted;

    /// <summary>
    /// The provider is offered only while the store reports an enabled authenticator.
    /// </summary>
    public Task<bool> CanGenerateTwoFactorTokenAsync(UserManager<AppUser> manager, AppUser user)
        => _credentials.IsEnabledAsync(user.Id);
}

/// <summary>One-time recovery-code provider with the same atomic verifier.</summary>
internal sealed class ZenvavelRecoveryCodeTokenProvider : IUserTwoFactorTokenProvider<AppUser>
{
    private readonly TotpCredentialStore _credentials;

    public ZenvavelRecoveryCodeTokenProvider(TotpCredentialStore credentials) => _credentials = credentials;

    public Task<string> GenerateAsync(string purpose, UserManager<AppUser> manager, AppUser user)
        => Task.FromResult(string.Empty);

    /// <summary>
    /// This follows the same purpose and Accepted-only rule as the authenticator provider, but
    /// checks the token against the user's recovery codes.
    /// </summary>
    public async Task<bool> ValidateAsync(string purpose, string token, UserManager<AppUser> manager, AppUser user)
        => string.Equals(purpose, "TwoFactor", StringComparison.Ordinal)
           && await _credentials.VerifyRecoveryCodeAsync(user.Id, token).ConfigureAwait(false)
               == TotpVerificationResult.Accepted;

    /// <summary>
    /// Recovery codes are offered only while at least one remains unused; at zero this returns
    /// false.
    /// </summary>
    public async Task<bool> CanGenerateTwoFactorTokenAsync(UserManager<AppUser> manager, AppUser user)
        => (await _credentials.GetStatusAsync(user.Id).ConfigureAwait(false)).UnusedRecoveryCodes > 0;
}

/*
 * Validates bearer tokens against the user's current account state after JWT signature checks have
 * passed. Tokens carry a lowercase hex SHA-256 fingerprint of the user's security stamp in a
 * custom claim. ValidateAsync reloads the user from the sub claim, rejects missing or inactive
 * users, and compares fingerprints in fixed time, so a changed stamp invalidates tokens issued
 * under the old one. It then demands an "amr" claim of "mfa" whenever the user has an enabled
 * authenticator, the identity two-factor flag, or a policy requiring MFA.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Api;

internal static class ApiTokenAssurance
{
    /// <summary>
    /// Tokens must carry the stamp fingerprint under exactly this claim name for ValidateAsync to
    /// accept them.
    /// </summary>
    public const string SecurityStampFingerprintClaim = "zenvavel:security_stamp";

    /// <summary>
    /// The result is always 64 lowercase hex characters, the 32-byte SHA-256 digest. A null or
    /// whitespace stamp throws.
    /// </summary>
    public static string Fingerprint(string securityStamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(securityStamp);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(securityStamp)))
                      .ToLowerInvariant();
    }

    public static bool MatchesSecurityStamp(
        string? presentedFingerprint,
        string? currentSecurityStamp)
    {
        // A missing or blank current stamp returns false before Fingerprint is called, because
        // Fingerprint would throw on it.
        return !string.IsNullOrWhiteSpace(currentSecurityStamp) &&
               FixedTimeEquals(presentedFingerprint, Fingerprint(currentSecurityStamp));
    }

    public static async Task ValidateAsync(
        Microsoft.AspNetCore.Authentication.JwtBearer.TokenValidatedContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var subject = context.Principal?.FindFirstValue(Microsoft.IdentityModel.JsonWebTokens.JwtRegisteredClaimNames.Sub);
        // A missing sub claim or one that is not a GUID fails the token before any database
        // lookup.
        if (!Guid.TryParse(subject, out var userId))
        {
            context.Fail("The bearer subject is invalid.");
            return;
        }

        var services = context.HttpContext.RequestServices;
        var userManager = services.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<AppUser>>();
        var user = await userManager.FindByIdAsync(userId.ToString()).ConfigureAwait(false);
        // This is checked on each request, so deactivating a user rejects their existing tokens
        // without waiting for expiry.
        if (user is null || !user.IsActive)
        {
            context.Fail("The bearer subject is no longer active.");
            return;
        }

        var currentStamp = await userManager.GetSecurityStampAsync(user).ConfigureAwait(false);
        var tokenStamp = context.Principal?.FindFirstValue(SecurityStampFingerprintClaim);
        if (!MatchesSecurityStamp(tokenStamp, currentStamp))
        {
            context.Fail("The bearer token has been revoked.");
            return;
        }

        var authenticator = services.GetRequiredService<TotpCredentialStore>();
        var hasAuthenticator = await authenticator
            .IsEnabledAsync(user.Id, context.HttpContext.RequestAborted)
            .ConfigureAwait(false);
        var settings = services.GetRequiredService<ISettingsService>();
        var twoFactor = await settings
            .GetAsync<TwoFactorSettings>(context.HttpContext.RequestAborted)
            .ConfigureAwait(false);
        // A stored policy value that is not a defined enum member is treated the same as Required.
        var mfaRequired = twoFactor.Policy is TwoFactorPolicyMode.Required ||
                          !Enum.IsDefined(twoFactor.Policy);

        // A null principal counts as having no "mfa" claim through the ?? false. The comparison is
        // ordinal, so "MFA" does not satisfy it.
        if ((hasAuthenticator || user.TwoFactorEnabled || mfaRequired) &&
            !(context.Principal?.FindAll("amr")
                  .Any(claim => string.Equals(claim.Value, "mfa", StringComparison.Ordinal)) ?? false))
        {
            context.Fail("The current policy requires multi-factor assurance.");
        }
    }

    private static bool FixedTimeEquals(string? left, string right)
    {
        // Unequal lengths return early; only the comparison of equal-length inputs runs in fixed
        // time.
        if (string.IsNullOrEmpty(left) || left.Length != right.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left),
            Encoding.ASCII.GetBytes(right));
    }
}

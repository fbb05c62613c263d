namespace Zenvavel.Platform.Features.Identity.Services;

using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using System.Security.Cryptography;

/// <summary>
/// Issues, rotates, and revokes API refresh tokens.
/// </summary>
/// <remarks>
/// Each login mints a session family. Redemption is the only rotation point: it marks the presented token
/// consumed so that a successor can be issued into the same family. Presenting a consumed token again is
/// treated as reuse and revokes the whole family, whereas a revoked token is simply refused, because
/// revocation without a successor comes from explicit logout or family-wide invalidation — and treating
/// those as possible reuse would nullify perfectly legitimate sign-outs. Tokens are stored only as
/// SHA-256 digests.
/// </remarks>
public sealed class ApiRefreshTokenService(
    PlatformDbContext dbContext,
    IApiSecurityPolicyAccessor security,
    IClock clock,
    ILogger<ApiRefreshTokenService> logger)
{
    /// <summary>
    /// Issues a refresh token.
    /// </summary>
    /// <param name="userId">The unique identifier of the owning user.</param>
    /// <param name="securityStampFingerprint">
    /// A one-way fingerprint of the owner's security stamp, stored instead of the stamp itself.
    /// </param>
    /// <param name="multiFactor">
    /// Whether the session should be labelled multi-factor when its access tokens are minted.
    /// </param>
    /// <param name="familyId">A family to join, or <see langword="null"/> to start a new session.</param>
    /// <param name="absoluteExpiresAtUtc">
    /// The hard session limit to inherit, or <see langword="null"/> to grant the full session lifetime from now.
    /// </param>
    /// <param name="ipAddress">The remote IP address of the requesting client.</param>
    /// <param name="userAgent">The User-Agent header of the requesting client.</param>
    /// <param name="deviceId">The device the session belongs to, when known.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task<(string Token, DateTimeOffset ExpiresAtUtc)> IssueAsync(
        Guid userId, string securityStampFingerprint, bool multiFactor, Guid? familyId,
        DateTime? absoluteExpiresAtUtc, string? ipAddress, string? userAgent, Guid? deviceId = null,
        CancellationToken cancellationToken = default)
    {
        var policy = security.Current;
        var now = clock.UtcNow.UtcDateTime;
        var token = GenerateToken();
        var joined = familyId is not null;

        // Inherited from the session that is being rotated so lifetime cannot be extended with age;
        // a fresh session gets its full allowance from the moment of authentication.
        var absolute = absoluteExpiresAtUtc ?? now.Add(policy.RefreshSessionMaxLifetime);
        var expires = now.Add(policy.RefreshTokenLifetime);
        // Clamping keeps every token inside its session, so ExpiresAtUtc never exceeds
        // AbsoluteExpiresAtUtc.
        if (expires > absolute)
        {
            expires = absolute;
        }

        dbContext.Set<ApiRefreshToken>().Add(new ApiRefreshToken
        {
            UserId = userId,
            TokenHash = Hash(token),
            FamilyId = familyId ?? Guid.CreateVersion7(),
            IssuedAtUtc = now,
            ExpiresAtUtc = expires,
            AbsoluteExpiresAtUtc = absolute,
            SecurityStampFingerprint = securityStampFingerprint,
            MultiFactor = multiFactor,
            DeviceId = deviceId,
            CreatedIp = Truncate(ipAddress, 64),
            CreatedUserAgent = Truncate(userAgent, 256),
        });
        // The row is saved before any token leaves this method, so a client never holds a token
        // that was not stored.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Only a new family counts as a new session; rotation within a family consumes its
        // predecessor, leaving the live count unchanged, so the cap is not checked again.
        if (!joined)
        {
            // The cap runs after the save, so the new token is included in the count and, being
            // the newest, is never among those revoked.
            await EnforceSessionCapAsync(userId, policy.MaxActiveRefreshTokensPerUser, now, cancellationToken).ConfigureAwait(false);
        }

        return (token, new DateTimeOffset(expires, TimeSpan.Zero));
    }

    /// <summary>
    /// Redeems a presented refresh token, performing reuse detection, lifetime checks, and rotation.
    /// </summary>
    /// <param name="presented">The raw refresh token presented by the client.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task<RefreshTokenRedemption> RedeemAsync(string presented, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(presented))
        {
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Unknown);
        }

        var hash = Hash(presented);
        var now = clock.UtcNow.UtcDateTime;

        // Lookup is by digest only; the raw token is never persisted, and AsNoTracking keeps this
        // read from interfering with the later bulk updates.
        var stored = await dbContext.Set<ApiRefreshToken>()
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.TokenHash == hash, cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Unknown);
        }

        // Consumed is checked before revoked because reuse revokes the family, which also stamps
        // the consumed token as revoked; checking revoked first would hide every later replay
        // behind the plain refusal.
        if (stored.ConsumedAtUtc is not null)
        {
            // A token can only be consumed once and a successor exists; seeing it again means the
            // family has been compromised or has split. Burn the whole family.
            logger.LogWarning(
                "A consumed API refresh token was presented again for user {UserId}; revoking session family {FamilyId}.",
                stored.UserId,
                stored.FamilyId);
            await RevokeFamilyAsync(stored.FamilyId, "reuse-detected", cancellationToken).ConfigureAwait(false);
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Reused);
        }

        if (stored.RevokedAtUtc is not null)
        {
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Revoked);
        }

        // A token past its sliding expiry is refused without revoking the family, so an idle
        // client fails quietly rather than looking like a compromise.
        if (stored.ExpiresAtUtc <= now)
        {
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Unknown);
        }

        // Tokens are normally clamped to the absolute limit when issued, so this is reached only
        // when that limit falls before the sliding expiry; the family is revoked so no sibling
        // token outlives the session.
        if (stored.AbsoluteExpiresAtUtc <= now)
        {
            await RevokeFamilyAsync(stored.FamilyId, "session-expired", cancellationToken).ConfigureAwait(false);
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.SessionExpired);
        }

        var user = await dbContext.Set<AppUser>()
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == stored.UserId, cancellationToken).ConfigureAwait(false);
        // A missing or deactivated owner ends the whole family, not just this token.
        if (user is null || !user.IsActive)
        {
            await RevokeFamilyAsync(stored.FamilyId, "account-unavailable", cancellationToken).ConfigureAwait(false);
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.AccountUnavailable);
        }

        // A changed security stamp, for example after a password change, invalidates every session
        // issued before it.
        if (!ApiTokenAssurance.MatchesSecurityStamp(stored.SecurityStampFingerprint, user.SecurityStamp))
        {
            await RevokeFamilyAsync(stored.FamilyId, "security-stamp-changed", cancellationToken).ConfigureAwait(false);
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.StampChanged);
        }

        // Compare-and-swap so two concurrent redemptions of the same token cannot both succeed.
        var consumed = await dbContext.Set<ApiRefreshToken>()
            .Where(token => token.Id == stored.Id && token.ConsumedAtUtc == null && token.RevokedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(token => token.ConsumedAtUtc, now), cancellationToken)
            .ConfigureAwait(false);
        // Zero rows also results when a logout or family revocation lands between the read above
        // and this update, so such a race is reported as reuse.
        if (consumed != 1)
        {
            await RevokeFamilyAsync(stored.FamilyId, "reuse-detected", cancellationToken).ConfigureAwait(false);
            return RefreshTokenRedemption.Refused(RefreshTokenFailure.Reused);
        }

        return new RefreshTokenRedemption
        {
            User = user,
            FamilyId = stored.FamilyId,
            AbsoluteExpiresAtUtc = stored.AbsoluteExpiresAtUtc,
            MultiFactor = stored.MultiFactor,
            DeviceId = stored.DeviceId,
        };
    }

    /// <summary>
    /// Revokes a single refresh token without issuing a successor (explicit logout).
    /// </summary>
    /// <param name="presented">The raw refresh token to revoke.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task RevokeAsync(string presented, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(presented))
        {
            return;
        }

        var hash = Hash(presented);
        var now = clock.UtcNow.UtcDateTime;
        // Only the row still lacking a revocation is updated, so signing out twice keeps the first
        // time and reason; an unknown token is ignored without error.
        await dbContext.Set<ApiRefreshToken>()
            .Where(token => token.TokenHash == hash && token.RevokedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(token => token.RevokedAtUtc, now)
                .SetProperty(token => token.RevokedReason, "signed-out"), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes every token in a session family.
    /// </summary>
    /// <param name="familyId">The session family identifier to revoke.</param>
    /// <param name="reason">The audit reason recorded against each revoked token.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task RevokeFamilyAsync(Guid familyId, string reason, CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow.UtcDateTime;
        // Already revoked rows keep their original time and reason; consumed rows in the family
        // are revoked too, which the redemption path relies on.
        await dbContext.Set<ApiRefreshToken>()
            .Where(token => token.FamilyId == familyId && token.RevokedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(token => token.RevokedAtUtc, now)
                .SetProperty(token => token.RevokedReason, reason), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes every live session bound to a device, across all of its users.
    /// </summary>
    /// <param name="deviceId">The device whose sessions are revoked.</param>
    /// <param name="reason">The audit reason recorded against each revoked token.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task<int> RevokeAllForDeviceAsync(Guid deviceId, string reason, CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow.UtcDateTime;
        // Consumed and expired tokens are skipped, so the returned count reflects live tokens
        // only; consumed rows stay unrevoked.
        return await dbContext.Set<ApiRefreshToken>()
            .Where(token => token.DeviceId == deviceId && token.RevokedAtUtc == null
                            && token.ConsumedAtUtc == null && token.ExpiresAtUtc > now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(token => token.RevokedAtUtc, now)
                .SetProperty(token => token.RevokedReason, reason), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes every live token for a user.
    /// </summary>
    /// <param name="userId">The user whose sessions are revoked.</param>
    /// <param name="reason">The audit reason recorded against each revoked token.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task<int> RevokeAllForUserAsync(Guid userId, string reason, CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow.UtcDateTime;
        return await dbContext.Set<ApiRefreshToken>()
            .Where(token => token.UserId == userId && token.RevokedAtUtc == null
                            && token.ConsumedAtUtc == null && token.ExpiresAtUtc > now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(token => token.RevokedAtUtc, now)
                .SetProperty(token => token.RevokedReason, reason), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Bounds the number of concurrent sessions per user by revoking the oldest live tokens when a new
    /// session exceeds the limit. Clients cannot influence the limit, so one account cannot accumulate an
    /// unbounded number of independently-rotatable sessions.
    /// </summary>
    private async Task EnforceSessionCapAsync(Guid userId, int maximum, DateTime now, CancellationToken cancellationToken)
    {
        // The query is deferred and runs twice, once to count and once to pick ids, so tokens
        // issued or revoked in between can shift which ones are chosen.
        var live = dbContext.Set<ApiRefreshToken>()
            .Where(token => token.UserId == userId && token.RevokedAtUtc == null && token.ConsumedAtUtc == null
                            && token.ExpiresAtUtc > now);

        var count = await live.CountAsync(cancellationToken).ConfigureAwait(false);
        if (count <= maximum)
        {
            return;
        }

        // Oldest first by issue time: with a maximum of 5 and 7 live tokens, the 2 earliest are
        // revoked.
        var excess = await live.OrderBy(token => token.IssuedAtUtc)
            .Take(count - maximum)
            .Select(token => token.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        await dbContext.Set<ApiRefreshToken>()
            .Where(token => excess.Contains(token.Id))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(token => token.RevokedAtUtc, now)
                .SetProperty(token => token.RevokedReason, "session-limit"), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 32 random bytes encode to 43 URL-safe characters once padding is removed.
    /// </summary>
    private static string GenerateToken() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Lowercase hex of a SHA-256 digest is always 64 characters; the lookup compares against this
    /// exact form.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private static string Base64UrlEncode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Blank values are stored as null; longer ones are cut to fit, for example 256 characters of
    /// user agent.
    /// </summary>
    private static string? Truncate(string? value, int length) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Length <= length ? value : value[..length];
}

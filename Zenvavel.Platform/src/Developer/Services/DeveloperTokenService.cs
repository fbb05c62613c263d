using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Developer.Domain;

namespace Zenvavel.Platform.Features.Developer.Services;

/// <summary>
/// Issues, lists and revokes developer tokens, and resolves a presented secret back to a row.
/// </summary>
public sealed class DeveloperTokenService(PlatformDbContext db, TimeProvider timeProvider)
{
    /// <summary>
    /// Prefix on every issued secret, so a leaked token is recognisable. It carries no entropy on its own.
    /// </summary>
    public const string Prefix = "pshd_";

    /// <summary>
    /// 32 random bytes encode to 43 Base64Url characters, so a secret is 48 characters with the
    /// prefix.
    /// </summary>
    private const int SecretBytes = 32;

    /// <summary>Every token with its current state, including revoked and expired ones.</summary>
    public async Task<IReadOnlyList<DeveloperToken>> ListAsync(CancellationToken cancellationToken) =>
        await db.Set<DeveloperToken>()
            .AsNoTracking()
            .OrderByDescending(token => token.CreatedOnUtc)
            .Take(200)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Issues a token and returns its plaintext <strong>once</strong>. Only the hash and a short
    /// hint survive issuance; nothing in the database can reconstruct the secret afterwards.
    /// </summary>
    public async Task<Result<IssuedDeveloperToken>> IssueAsync(string name, TimeSpan? lifetime, CancellationToken cancellationToken)
    {
        // A blank name is refused because the name is what tells tokens apart in the list.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<IssuedDeveloperToken>(
                new Error("developer.token_name", "برای توکن یک نام توصیفی وارد کنید."));
        }

        // The secret exists in plaintext only in this method's result; only its hash is persisted.
        var secret = Prefix + Base64Url(RandomNumberGenerator.GetBytes(SecretBytes));
        var now = timeProvider.GetUtcNow();
        var token = new DeveloperToken
        {
            Name = name.Trim(),
            TokenHash = Hash(secret),
            DisplayHint = Mask(secret),
            ExpiresOnUtc = lifetime is null ? null : now.Add(lifetime.Value),
        };

        db.Add(token);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The Id is read after saving, once the row has been added.
        return Result.Success(new IssuedDeveloperToken(token.Id, secret, token.DisplayHint));
    }

    /// <summary>Revokes a token. A revoked token is never removed.</summary>
    public async Task<Result> RevokeAsync(Guid id, CancellationToken cancellationToken)
    {
        var token = await db.Set<DeveloperToken>()
            .FirstOrDefaultAsync(candidate => candidate.Id == id, cancellationToken).ConfigureAwait(false);
        if (token is null)
        {
            return Result.Failure(new Error("developer.token_missing", "این توکن یافت نشد."));
        }

        // Revoking twice keeps the first timestamp, so the call is idempotent.
        token.RevokedOnUtc ??= timeProvider.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Resolves a presented secret to its row, and records the use. Returns <see langword="null"/>
    /// for a secret that is unknown, revoked or expired — the three cases are deliberately not
    /// distinguished to the caller.
    /// </summary>
    public async Task<DeveloperToken?> AuthenticateAsync(string? secret, string? ip, CancellationToken cancellationToken)
    {
        // Anything without the prefix is refused before hashing and querying.
        if (string.IsNullOrWhiteSpace(secret) || !secret.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Issuance and lookup must hash identically, or no token will match.
        var hash = Hash(secret);
        var token = await db.Set<DeveloperToken>()
            .FirstOrDefaultAsync(candidate => candidate.TokenHash == hash, cancellationToken).ConfigureAwait(false);

        var now = timeProvider.GetUtcNow();
        // Unknown, revoked and expired all return the same null.
        if (token is null || !token.IsUsable(now))
        {
            return null;
        }

        token.LastUsedOnUtc = now;
        token.LastUsedIp = ip;
        token.UseCount++;
        try
        {
            // A concurrent use may lose one UseCount increment; that only affects the bookkeeping.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // Usage bookkeeping is not authorisation: a failed update does not reject the token.
        }

        return token;
    }

    /// <summary>
    /// Lowercase hex of SHA-256 is 64 characters, matching the TokenHash column length.
    /// </summary>
    private static string Hash(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    /// <summary>Keeps enough of the secret to tell two tokens apart and nothing more.</summary>
    private static string Mask(string secret) =>
        secret[..(Prefix.Length + 4)] + "…" + secret[^4..];

    /// <summary>
    /// URL-safe alphabet without padding, so the secret needs no escaping in headers or URLs.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>A freshly issued token. <see cref="Secret"/> is the only place the plaintext exists.</summary>
public sealed record IssuedDeveloperToken(Guid Id, string Secret, string DisplayHint);

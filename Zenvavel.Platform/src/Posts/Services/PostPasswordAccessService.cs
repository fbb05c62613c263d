/*
 * Lets a visitor unlock a published, password-protected post and remembers that unlock in a
 * cookie. VerifyAndGrantAsync loads the post, checks the submitted password against its stored
 * hash, and writes a per-post cookie. The cookie holds a data-protected payload of the post id, a
 * fingerprint of the stored hash and an expiry. HasAccess later reads that cookie from the current
 * request and accepts it only when the id matches, the expiry is still ahead and the fingerprint
 * matches the hash the caller supplies. Because the fingerprint comes from the stored hash,
 * changing a post's password invalidates every earlier grant.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using System.Security.Cryptography;
using System.Text;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

public sealed class PostPasswordAccessService
{
    /// <summary>
    /// Used for the cookie's Expires and MaxAge and for the expiry inside the payload, so all three
    /// agree at ten days.
    /// </summary>
    private static readonly TimeSpan GrantLifetime = TimeSpan.FromDays(10);
    private const string CookiePrefix = "Zenvavel.PostAccess.";

    private readonly IDataProtector _protector;
    private readonly PlatformDbContext _dbContext;
    private readonly IPasswordHasher<Post> _passwordHasher;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IClock _clock;

    public PostPasswordAccessService(
        PlatformDbContext dbContext,
        IPasswordHasher<Post> passwordHasher,
        IDataProtectionProvider dataProtection,
        IHttpContextAccessor httpContextAccessor,
        IClock clock)
    {
        _dbContext = dbContext;
        _passwordHasher = passwordHasher;
        _httpContextAccessor = httpContextAccessor;
        _clock = clock;
        // The purpose string isolates these payloads: a value protected under any other purpose
        // fails to unprotect, and changing this string voids all existing grants.
        _protector = dataProtection.CreateProtector("Zenvavel.Posts.PasswordGrant.v1");
    }

    public bool HasAccess(Guid postId, string passwordHash)
    {
        // The caller must pass the post's current stored hash; a null or blank hash throws instead
        // of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(passwordHash);
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null
            || !httpContext.Request.Cookies.TryGetValue(CookieName(postId), out var value)
            || string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            // The payload has the form "id in N format|fingerprint|unix seconds", exactly as built
            // in VerifyAndGrantAsync.
            var parts = _protector.Unprotect(value).Split('|');
            // An expiry equal to the current instant already counts as expired.
            if (parts.Length != 3
                || !Guid.TryParseExact(parts[0], "N", out var grantedPostId)
                || grantedPostId != postId
                || !long.TryParse(parts[2], out var expiresAt)
                || DateTimeOffset.FromUnixTimeSeconds(expiresAt) <= _clock.UtcNow)
                return false;

            // A cookie issued before a password change carries the old fingerprint, so it fails
            // here even though it is still unexpired.
            return FixedTimeEquals(parts[1], Fingerprint(passwordHash));
        }
        catch (CryptographicException)
        {
            // A tampered cookie, or one protected with a different key or purpose, simply means no
            // access.
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public async Task<Result> VerifyAndGrantAsync(
        Guid postId, string password, CancellationToken cancellationToken = default)
    {
        // Empty and over-long passwords get the same generic error as a wrong one, and the
        // 256-character cap stops oversized input before it reaches the hasher.
        if (string.IsNullOrEmpty(password) || password.Length > 256)
            return InvalidPassword();

        // A missing post, a draft, a post with another visibility and a post without a hash all
        // end in the same invalid-password result.
        var post = await _dbContext.Set<Post>()
            .AsNoTracking()
            .Where(item => item.Id == postId
                           && item.Status == PostStatus.Published
                           && item.Visibility == PostVisibility.PasswordProtected
                           && item.PasswordHash != null)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        var passwordHash = post?.PasswordHash;
        // Only Failed is rejected, so SuccessRehashNeeded still grants access; the stored hash is
        // not updated here.
        if (passwordHash is null
            || _passwordHasher.VerifyHashedPassword(post!, passwordHash, password)
                == PasswordVerificationResult.Failed)
            return InvalidPassword();

        // A missing request throws rather than returning a Result, because the grant cannot be
        // delivered without a response.
        var httpContext = _httpContextAccessor.HttpContext
                          ?? throw new InvalidOperationException(
                              "Password access requires an active HTTP request.");
        var expiresAt = _clock.UtcNow.Add(GrantLifetime);
        var payload = $"{post!.Id:N}|{Fingerprint(passwordHash)}|{expiresAt.ToUnixTimeSeconds()}";
        httpContext.Response.Cookies.Append(
            CookieName(post.Id),
            _protector.Protect(payload),
            new CookieOptions
            {
                HttpOnly = true,
                Secure = httpContext.Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                IsEssential = true,
                Expires = expiresAt,
                MaxAge = GrantLifetime,
                Path = "/"
            });
        return Result.Success();
    }

    private static Result InvalidPassword() =>
        Result.Failure(new Error("post.password_invalid", "رمز واردشده صحیح نیست."));

    private static string CookieName(Guid postId) => $"{CookiePrefix}{postId:N}";

    /// <summary>
    /// Takes the first 24 hex characters of the SHA-256 of the stored hash (96 bits), so the
    /// payload never contains the hash itself.
    /// </summary>
    private static string Fingerprint(string passwordHash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passwordHash)))[..24];

    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        // Fingerprints are hex, so ASCII encoding loses nothing; unequal lengths fail before the
        // constant-time comparison runs.
        return leftBytes.Length == rightBytes.Length
               && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}

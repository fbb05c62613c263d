/*
 * Checks a visitor's password for a published, password-protected page and then remembers the
 * success in a cookie encrypted with ASP.NET Core Data Protection, with one cookie per page. The
 * cookie value is built as "pageId|fingerprint|expirySeconds", where the fingerprint is a
 * shortened SHA-256 of the stored password hash. HasAccess later decrypts it with the same
 * protector and accepts it only if the page id matches, the expiry is still ahead of the clock and
 * the fingerprint equals one freshly computed from the current hash. Both paths need a live
 * HttpContext from the accessor.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Grants encrypted per-page access after the stored PBKDF2 hash has been verified.
/// </summary>
public sealed class PagePasswordAccessService
{
    /// <summary>
    /// The same lifetime sets the cookie's Expires and MaxAge and the expiry embedded in the
    /// payload, so the browser and HasAccess expire the grant together.
    /// </summary>
    private static readonly TimeSpan GrantLifetime = TimeSpan.FromDays(10);
    private const string CookiePrefix = "Zenvavel.PageAccess.";
    private readonly PlatformDbContext dbContext;
    private readonly IPasswordHasher<Page> passwordHasher;
    private readonly IDataProtector _protector;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly IClock clock;

    /// <summary>
    /// Initialises a new instance of the PagePasswordAccessService type.
    /// </summary>
    public PagePasswordAccessService(PlatformDbContext dbContext, IPasswordHasher<Page> passwordHasher, IDataProtectionProvider dataProtection, IHttpContextAccessor httpContextAccessor, IClock clock)
    {
        this.dbContext = dbContext;
        this.passwordHasher = passwordHasher;
        this.httpContextAccessor = httpContextAccessor;
        this.clock = clock;
        // Protect and Unprotect must share this purpose string. Changing it makes every existing
        // cookie fail to decrypt, and HasAccess then returns false.
        _protector = dataProtection.CreateProtector("Zenvavel.Pages.PasswordGrant.v1");
    }

    /// <summary>
    /// Returns true when the current browser carries a valid grant for the stored password hash.
    /// </summary>
    public bool HasAccess(Guid pageId, string passwordHash)
    {
        // A blank stored hash is a caller error and throws here, unlike a missing cookie, which
        // just returns false.
        ArgumentException.ThrowIfNullOrWhiteSpace(passwordHash);
        var contextValue = httpContextAccessor.HttpContext;
        // If there is no request, no cookie for this page or a blank cookie, the result is false
        // and the protector is never called.
        if (contextValue is null || !contextValue.Request.Cookies.TryGetValue(CookieName(pageId), out var cookie) || string.IsNullOrWhiteSpace(cookie)) return false;
        try
        {
            // A password change rotates this fingerprint, preventing use of an old grant.
            var parts = _protector.Unprotect(cookie).Split('|');
            // For example "3f2a…c9|A1B2…(24 hex)|1767225600" passes only if the payload has
            // exactly three parts, the first is a 32-digit "N" Guid equal to pageId and the expiry
            // is strictly after now. The fingerprint test runs last because the && short-circuits.
            return parts.Length == 3 && Guid.TryParseExact(parts[0], "N", out var id) && id == pageId && long.TryParse(parts[2], out var seconds) && DateTimeOffset.FromUnixTimeSeconds(seconds) > clock.UtcNow && FixedTimeEquals(parts[1], Fingerprint(passwordHash));
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Verifies the page password and grants access for ten days in an encrypted cookie.
    /// </summary>
    public async Task<Result> VerifyAndGrantAsync(Guid pageId, string password, CancellationToken cancellationToken = default)
    {
        // An empty password, or one longer than 256 characters, is rejected before any database
        // query, with the same error as a wrong password.
        if (string.IsNullOrEmpty(password) || password.Length > 256) return InvalidPassword();
        // The filter matches only pages that are published, password-protected and have a hash. A
        // draft or public page therefore looks the same as a wrong password.
        var page = await dbContext.Set<Page>().AsNoTracking().Where(item => item.Id == pageId && item.Status == PageStatus.Published && item.Visibility == PageVisibility.PasswordProtected && item.PasswordHash != null).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var hashValue = page?.PasswordHash;
        // Only PasswordVerificationResult.Failed is rejected, so SuccessRehashNeeded also grants
        // access.
        if (hashValue is null || passwordHasher.VerifyHashedPassword(page!, hashValue, password) == PasswordVerificationResult.Failed) return InvalidPassword();
        // This throws instead of returning a Result because without a response there is nowhere to
        // write the grant.
        if (httpContextAccessor.HttpContext is not { } http) throw new InvalidOperationException("Password access requires an active HTTP request.");
        var expires = clock.UtcNow.Add(GrantLifetime);
        var value = $"{page!.Id:N}|{Fingerprint(hashValue)}|{expires.ToUnixTimeSeconds()}";
        // Secure follows the scheme of the current request, and Path "/" lets the cookie reach
        // every page URL.
        var options = new CookieOptions { HttpOnly = true, Secure = http.Request.IsHttps, SameSite = SameSiteMode.Lax, IsEssential = true, Expires = expires, MaxAge = GrantLifetime, Path = "/" };
        http.Response.Cookies.Append(CookieName(page.Id), _protector.Protect(value), options);
        return Result.Success();
    }

    private static Result InvalidPassword() => Result.Failure(new Error("page.password_invalid", "رمز واردشده صحیح نیست."));
    private static string CookieName(Guid pageId) => $"{CookiePrefix}{pageId:N}";
    /// <summary>
    /// SHA-256 of the UTF-8 hash gives 64 uppercase hex characters, and only the first 24 are kept
    /// (12 bytes). Any change to the stored hash changes this value, so old grants stop matching.
    /// </summary>
    private static string Fingerprint(string passwordHash) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passwordHash)))[..24];
    /// <summary>
    /// Unequal lengths return false at once. Otherwise the ASCII bytes of the hex strings are
    /// compared in constant time.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right) { var l = Encoding.ASCII.GetBytes(left); var r = Encoding.ASCII.GetBytes(right); return l.Length == r.Length && CryptographicOperations.FixedTimeEquals(l, r); }
}

using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.MobileAccess.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Services;

/// <summary>
/// A freshly-issued pairing code. <see cref="Secret"/> is the only time the raw code is handed
/// out; only its hash is stored.
/// </summary>
public sealed record IssuedPairingCode(
    Guid Id,
    string Secret,
    string ConnectString,
    string DisplayHint,
    DateTimeOffset ExpiresOnUtc);

/// <summary>
/// What a pairing request gets back when the code checks out. Carries the stored row and its
/// hash so the caller never has to hash the submitted code a second time.
/// </summary>
public sealed record PairingRedemption(MobilePairingCode Code, string CodeHash);

public sealed class MobilePairingService(
    PlatformDbContext db,
    ISettingsService settings,
    IUserDirectory users,
    IClock clock)
{
    /// <summary>Marks a code as belonging to the mobile flow.</summary>
    public const string Prefix = "pshm_";

    /// <summary>Marks the *connect string* — the single blob that bundles the site address with
    /// the code — as distinct from the bare code.</summary>
    public const string ConnectPrefix = "pshm1";

    private const int SecretBytes = 32;

    public async Task<IReadOnlyList<MobilePairingCode>> ListPendingAsync(CancellationToken cancellationToken)
    {
        // The clock is read once so every row is compared against the same instant.
        var now = clock.UtcNow;
        // Returns at most the 50 newest live codes: not consumed, not revoked and not yet expired.
        return await db.Set<MobilePairingCode>()
            .AsNoTracking()
            .Where(code => code.ConsumedOnUtc == null && code.RevokedOnUtc == null && code.ExpiresOnUtc > now)
            .OrderByDescending(code => code.CreatedOnUtc)
            .Take(50)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Issues a code that will pair one person with their phone. Refusals come back as a failed
    /// <see cref="Result"/> rather than as exceptions.
    /// </summary>
    public async Task<Result<IssuedPairingCode>> IssueAsync(
        string name,
        Guid userId,
        Guid issuedByUserId,
        string siteOrigin,
        bool multiFactor,
        CancellationToken cancellationToken)
    {
        // Checks run from the cheapest to the costliest, and the first refusal wins, so a disabled
        // feature reports that before any user lookup.
        var options = await settings.GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.Enabled)
        {
            return Result.Failure<IssuedPairingCode>(new Error("mobile.disabled", "اتصال اپ موبایل برای این سایت غیرفعال است."));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<IssuedPairingCode>(new Error("mobile.device_name", "برای دستگاه یک نام توصیفی وارد کنید."));
        }

        var user = await users.FindAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null || !user.IsActive)
        {
            return Result.Failure<IssuedPairingCode>(new Error("mobile.user_missing", "این کاربر یافت نشد یا غیرفعال است."));
        }

        // The gate: pairing grants standing API access, so the person being paired must hold
        // the mobile-connect permission.
        var allowed = await users.IsUserGrantedPermissionAsync(
            userId,
            "admin.mobile.connect",
            cancellationToken).ConfigureAwait(false);
        if (!allowed)
        {
            return Result.Failure<IssuedPairingCode>(new Error(
                "mobile.user_not_permitted",
                $"«{user.DisplayName}» اجازهٔ اتصال به اپ موبایل را ندارد. این دسترسی را از صفحهٔ نقش‌ها بدهید."));
        }

        // The caller reports whether the issuing session passed two-step sign-in; the flag is also
        // stored on the code so later steps can see how it was issued.
        if (options.RequireTwoFactorForPairing && !multiFactor)
        {
            return Result.Failure<IssuedPairingCode>(new Error(
                "mobile.two_factor_required",
                "برای ساخت کد اتصال باید نشست شما با ورود دومرحله‌ای تأیید شده باشد."));
        }

        // Counts only devices not revoked, so disconnecting one frees a slot. Pending unredeemed
        // codes are not counted against the limit.
        var liveDevices = await CountLiveDevicesAsync(userId, cancellationToken).ConfigureAwait(false);
        if (liveDevices >= options.MaxDevicesPerUser)
        {
            return Result.Failure<IssuedPairingCode>(new Error(
                "mobile.device_limit",
                $"این کاربر به سقف {options.MaxDevicesPerUser} دستگاه فعال رسیده است. " +
                "ابتدا یکی از دستگاه‌های موجود را قطع کنید."));
        }

        var now = clock.UtcNow;
        // 32 random bytes encode to 43 Base64Url characters once the single '=' pad is trimmed, so
        // a secret is always 48 characters including the five-character prefix.
        var secret = Prefix + Base64Url(RandomNumberGenerator.GetBytes(SecretBytes));

        // Only the SHA-256 hash and a masked hint are persisted; the raw secret exists only in the
        // returned result and cannot be recovered from the row later.
        var code = new MobilePairingCode
        {
            Name = name.Trim(),
            CodeHash = Hash(secret),
            DisplayHint = Mask(secret),
            UserId = userId,
            IssuedByUserId = issuedByUserId,
            MultiFactor = multiFactor,
            ExpiresOnUtc = now.AddMinutes(options.PairingCodeLifetimeMinutes),
        };
        db.Add(code);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The secret goes out here; after this call only its hash remains.
        return Result.Success(new IssuedPairingCode(
            code.Id,
            secret,
            BuildConnectString(siteOrigin, secret),
            code.DisplayHint,
            code.ExpiresOnUtc));
    }

    /// <summary>
    /// Voids an unredeemed code. Revoking one that is already revoked still succeeds and keeps
    /// the original revocation time.
    /// </summary>
    public async Task<Result> RevokeAsync(Guid id, CancellationToken cancellationToken)
    {
        var code = await db.Set<MobilePairingCode>()
            .FirstOrDefaultAsync(candidate => candidate.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (code is null)
        {
            return Result.Failure(new Error("mobile.code_missing", "این کد اتصال یافت نشد."));
        }

        // The '??=' keeps the first revocation time, so repeated calls stay successful without
        // moving it.
        code.RevokedOnUtc ??= clock.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Resolves the secret a scanned code carries to a redeemable record, or <c>null</c> when
    /// there is none.
    /// </summary>
    public async Task<PairingRedemption?> FindRedeemableAsync(string secret, CancellationToken cancellationToken)
    {
        // Input without the prefix is rejected before hashing or querying, so bare or foreign
        // tokens never reach the database.
        if (string.IsNullOrWhiteSpace(secret) || !secret.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The lookup is by hash, so the stored value is matched without ever keeping the raw
        // secret.
        var hash = Hash(secret);
        var code = await db.Set<MobilePairingCode>()
            .FirstOrDefaultAsync(candidate => candidate.CodeHash == hash, cancellationToken)
            .ConfigureAwait(false);

        // A found row still has to be usable at the current time; any other row yields null, just
        // as an unknown code does.
        return code is null || !code.IsUsable(clock.UtcNow)
            ? null
            : new PairingRedemption(code, hash);
    }

    public Task<int> CountLiveDevicesAsync(Guid userId, CancellationToken cancellationToken)
        => db.Set<MobileDevice>()
            .AsNoTracking()
            .CountAsync(device => device.UserId == userId && device.RevokedOnUtc == null, cancellationToken);

    /// <summary>
    /// The single string the operator hands over. It carries the site address alongside the code.
    /// </summary>
    public static string BuildConnectString(string siteOrigin, string secret)
    {
        var payload = siteOrigin.TrimEnd('/') + "|" + secret;
        return ConnectPrefix + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 always yields 64 characters, and this must match how CodeHash was
    /// written.
    /// </summary>
    public static string Hash(string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    /// <summary>
    /// Keeps the prefix, the next 4 and the last 4 characters. A 48-character secret shows 9
    /// characters, then "…", then 4.
    /// </summary>
    private static string Mask(string secret)
        => secret[..(Prefix.Length + 4)] + "…" + secret[^4..];

    /// <summary>
    /// URL-safe alphabet without padding, so the value can travel in URLs and QR text unescaped.
    /// </summary>
    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/*
 * Keeps a per-site file of signed extension grants keyed by extension kind and package id, and
 * refuses a grant whose serial is lower than the one already held. Every public member takes the
 * lock and then reads the whole set from disk through ExtensionGrantFile. Accept and Remove change
 * that in-memory list and write it back while still holding the lock, so a read-modify-write is
 * never interleaved with another one in the same instance. Nothing is cached between calls, so
 * edits made to the file outside this class show up on the next read.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>File-backed per-site grant cache with anti-rollback semantics.</summary>
public sealed class SiteExtensionGrantStore(
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    IHostEnvironment environment,
    IUpdateTrustAnchor trustAnchor,
    TimeProvider timeProvider,
    ILogger<SiteExtensionGrantStore> logger) : ISiteExtensionGrantStore
{
    /// <summary>
    /// Serialises every read-modify-write of the grants file within this instance; each member
    /// takes it for its full operation.
    /// </summary>
    private readonly Lock _gate = new();

    public IReadOnlyList<ExtensionGrant> All
    {
        get
        {
            using var scope = _gate.EnterScope();
            // Materialises the list inside the lock, ordered newest first by issue time, so
            // callers get a snapshot and never hold the lock.
            return [.. ReadUnlocked().Select(entry => entry.Grant).OrderByDescending(grant => grant.IssuedAtUtc)];
        }
    }

    public ExtensionGrant? Find(ExtensionKind kind, string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return null;
        }
        // Stored ids are matched ordinally, so the lookup key is trimmed and lowercased first; "
        // Foo " finds a grant stored as "foo".
        var canonical = packageId.Trim().ToLowerInvariant();
        using var scope = _gate.EnterScope();
        return ReadUnlocked()
            .FirstOrDefault(entry => entry.Grant.Kind == kind && entry.Grant.PackageId.Equals(canonical, StringComparison.Ordinal))?.Grant;
    }

    /// <summary>
    /// Verifies a signed grant for this site, then inserts it or replaces the one held for the same
    /// kind and package id, and writes the full set back; each rejection returns a failure with its
    /// own error code.
    /// </summary>
    public Result Accept(string document, string signature, string? expectedValidationNonce = null)
    {
        if (string.IsNullOrWhiteSpace(document) || string.IsNullOrWhiteSpace(signature))
        {
            return Result.Failure(new Error("grant.missing", "پاسخ سرویس شامل مجوز امضاشده نبود."));
        }
        // Without a parseable SiteId there is no site to bind the grant to. ReadUnlocked also
        // returns an empty set in this case, so All is empty and Find returns null.
        if (!Guid.TryParse(optionsMonitor.CurrentValue.SiteId, out var siteId))
        {
            return Result.Failure(new Error("grant.not_registered", "این سایت هنوز در سرویس کنترل نسخه ثبت نشده است."));
        }

        // Verification runs before the lock is taken. It receives the site id, the trust anchor,
        // the current time and the optional nonce, and a null result means the grant is discarded.
        var verified = ExtensionGrantFile.Verify(document, signature, siteId, trustAnchor, Now, expectedValidationNonce);
        if (verified is null)
        {
            logger.LogWarning("A package grant failed verification and was discarded.");
            return Result.Failure(new Error("grant.invalid", "مجوز دریافت\u200Cشده معتبر نیست یا برای این سایت صادر نشده است."));
        }

        using var scope = _gate.EnterScope();
        var entries = ReadUnlocked().ToList();
        // The incoming id is compared as it comes from the verified grant, without the trimming
        // and lowercasing that Find and Remove apply.
        var index = entries.FindIndex(entry => entry.Grant.Kind == verified.Grant.Kind
            && entry.Grant.PackageId.Equals(verified.Grant.PackageId, StringComparison.Ordinal));
        if (index >= 0)
        {
            // Only a strictly lower serial is refused. With serial 5 held, an offered 4 fails as a
            // replay, while an offered 5 or 6 replaces the held entry.
            if (verified.Grant.Serial < entries[index].Grant.Serial)
            {
                logger.LogWarning(
                    "A package grant for {Kind}/{PackageId} was refused as a replay (serial {Offered} < {Held}).",
                    verified.Grant.Kind,
                    verified.Grant.PackageId,
                    verified.Grant.Serial,
                    entries[index].Grant.Serial);
                return Result.Failure(new Error("grant.replay", "مجوز دریافت\u200Cشده قدیمی\u200Cتر از مجوز فعلی است."));
            }
            entries[index] = verified;
        }
        else
        {
            // The cap of 500 applies only to new keys, so a full store can still take updates to
            // packages it already holds.
            if (entries.Count >= 500)
            {
                return Result.Failure(new Error("grant.too_many", "تعداد مجوزهای ذخیره\u200Cشده از حد مجاز گذشته است."));
            }
            entries.Add(verified);
        }
        // Any failure from the write is returned as the result of Accept.
        return WriteUnlocked(entries);
    }

    public void Remove(ExtensionKind kind, string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return;
        }
        var canonical = packageId.Trim().ToLowerInvariant();
        using var scope = _gate.EnterScope();
        var entries = ReadUnlocked().ToList();
        // Writes happen only when at least one entry was removed. A write failure is logged by
        // WriteUnlocked, and this method returns nothing to the caller.
        if (entries.RemoveAll(entry => entry.Grant.Kind == kind
            && entry.Grant.PackageId.Equals(canonical, StringComparison.Ordinal)) == 0)
        {
            return;
        }
        WriteUnlocked(entries);
    }

    private DateTime Now => timeProvider.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Must be called with the lock held. The file is read again on every call, and the trust
    /// anchor and current time are passed so the file reader can decide which stored entries to
    /// return.
    /// </summary>
    private List<StoredExtensionGrant> ReadUnlocked()
    {
        if (!Guid.TryParse(optionsMonitor.CurrentValue.SiteId, out var siteId))
        {
            return [];
        }
        return [.. ExtensionGrantFile.Read(environment.ContentRootPath, siteId, trustAnchor, Now)];
    }

    /// <summary>
    /// Must be called with the lock held. Only I/O and access errors become a failed Result, and
    /// any other exception reaches the caller.
    /// </summary>
    private Result WriteUnlocked(List<StoredExtensionGrant> entries)
    {
        try
        {
            ExtensionGrantFile.Write(environment.ContentRootPath, entries);
            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "The package grants file could not be written.");
            return Result.Failure(new Error("grant.write", "ذخیرهٔ مجوز روی دیسک ناموفق بود؛ دسترسی نوشتن App_Data را بررسی کنید."));
        }
    }
}

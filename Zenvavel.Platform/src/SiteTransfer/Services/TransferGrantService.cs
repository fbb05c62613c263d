/*
 * Issues, redeems, revokes and lists single-use transfer codes stored as grants, keeping only a
 * hash and a masked hint of each code. IssueAsync is the only place the raw code exists: it
 * returns the code to the caller once and saves the grant. RedeemAsync finds a grant by hashing
 * the presented code, and checks it against the injected clock. It then stamps the consumption
 * time and peer details on the tracked entity. RevokeAsync and ListAsync read the same grant set,
 * and ListAsync turns each grant's timestamps into a display state.
 */
namespace Zenvavel.Platform.Features.SiteTransfer.Services;

using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.SiteTransfer.Domain;
using Zenvavel.Platform.Features.SiteTransfer.Models;

/// <summary>
/// مجوزهای انتقال: صدور کد مقصد، مصرف آن و فهرست.
/// </summary>
/// <remarks>
/// کد فقط یک بار به مدیر نشان داده می‌شود و در بانک فقط هش آن می‌رود.
/// </remarks>
public sealed class TransferGrantService
{
    /// <summary>
    /// Upper bound for a grant's lifetime; IssueAsync converts it to 1440 minutes for the clamp.
    /// </summary>
    private static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(24);

    private readonly PlatformDbContext dbContext;
    /// <summary>
    /// All expiry, consumption and revocation times come from this provider rather than the system
    /// clock, so one time source decides every check.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>سازندهٔ سرویس.</summary>
    public TransferGrantService(PlatformDbContext dbContext, TimeProvider clock)
    {
        this.dbContext = dbContext;
        this.clock = clock;
    }

    /// <summary>
    /// یک مجوز می‌سازد و متن خام کد را برمی‌گرداند.
    /// </summary>
    public async Task<Result<(TransferGrant Grant, string Code)>> IssueAsync(
        IssueGrantRequest request,
        Guid? issuedBy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Result.Failure<(TransferGrant, string)>(
                new Error("transfer.grant_name_required", "برای این اتصال یک نام بگذارید."));
        }

        // The requested minutes are forced into the range 5 to 1440, so 3 becomes 5, 2000 becomes
        // 1440 and 60 stays 60.
        var lifetime = TimeSpan.FromMinutes(Math.Clamp(request.ExpiresInMinutes, 5, (int)MaxLifetime.TotalMinutes));
        // The plain code lives only in this local and the returned tuple; the grant gets just its
        // hash and masked form.
        var code = TransferProtocol.CreateCode();
        // A null segment list is stored as an empty string. A megabyte limit of zero or below
        // becomes 1 MiB, so 0 gives 1048576 bytes and 100 gives 104857600. The long literals keep
        // the multiplication out of int range.
        var grant = new TransferGrant
        {
            Name = request.Name.Trim(),
            CodeHash = TransferProtocol.Hash(code),
            DisplayHint = TransferProtocol.Mask(code),
            AllowedSegments = string.Join(',', request.Segments ?? Array.Empty<string>()),
            MaxBytes = Math.Max(1, request.MaxMegabytes) * 1024L * 1024L,
            ExpiresOnUtc = this.clock.GetUtcNow().Add(lifetime),
            CreatedById = issuedBy,
        };

        this.dbContext.Set<TransferGrant>().Add(grant);
        await this.dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success<(TransferGrant, string)>((grant, code));
    }

    /// <summary>
    /// کد اتصال را اعتبارسنجی می‌کند و مجوز را مصرف‌شده علامت می‌زند.
    /// </summary>
    public async Task<Result<TransferGrant>> RedeemAsync(
        string code,
        string? peerHost,
        string? peerIp,
        CancellationToken cancellationToken)
    {
        // Every rejection returns this same error, so the result never shows whether a code was
        // malformed, unknown, expired, used or revoked.
        var invalid = new Error("transfer.grant_invalid", "کد اتصال معتبر نیست یا منقضی شده است.");
        // Codes without the prefix are turned away before any hashing or database query.
        if (string.IsNullOrWhiteSpace(code) || !code.StartsWith("psht_", StringComparison.Ordinal))
        {
            return Result.Failure<TransferGrant>(invalid);
        }

        // Lookup is by hash equality, since the plain code is never stored.
        var hash = TransferProtocol.Hash(code);
        var found = await this.dbContext.Set<TransferGrant>().FirstOrDefaultAsync(
            candidate => candidate.CodeHash == hash, cancellationToken).ConfigureAwait(false);
        // Usability is judged at the current clock time by the grant itself; a missing grant and
        // an unusable one take the same path.
        if (found is null || !found.IsUsable(this.clock.GetUtcNow()))
        {
            return Result.Failure<TransferGrant>(invalid);
        }

        // Setting the consumption time is what marks the grant as used for later IsUsable checks.
        found.ConsumedOnUtc = this.clock.GetUtcNow();
        found.ConsumedIp = peerIp;
        found.PeerHost = peerHost;
        return Result.Success(found);
    }

    /// <summary>لغو یک مجوز.</summary>
    public async Task<Result> RevokeAsync(Guid id, CancellationToken cancellationToken)
    {
        var grant = await this.dbContext.Set<TransferGrant>().FirstOrDefaultAsync(
            candidate => candidate.Id == id, cancellationToken).ConfigureAwait(false);
        if (grant is null)
        {
            return Result.Failure(new Error("transfer.grant_missing", "این اتصال پیدا نشد."));
        }

        // A grant that was already consumed is refused, because revoking it after use would have
        // no effect.
        if (grant.ConsumedOnUtc is not null)
        {
            return Result.Failure(new Error(
                "transfer.grant_consumed", "این کد قبلاً استفاده شده و لغو کردنش کاری نمی‌کند."));
        }

        grant.RevokedOnUtc = this.clock.GetUtcNow();
        await this.dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>پنجاه مجوز آخر، جدیدترین اول.</summary>
    public async Task<IReadOnlyList<GrantListItem>> ListAsync(CancellationToken cancellationToken)
    {
        var now = this.clock.GetUtcNow();
        // The query is read-only, so tracking is turned off. Only the 50 most recently created
        // grants are loaded.
        var grants = await this.dbContext.Set<TransferGrant>()
            .AsNoTracking()
            .OrderByDescending(grant => grant.CreatedOnUtc)
            .Take(50)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var items = new List<GrantListItem>();
        items.AddRange(grants.Select(grant => new GrantListItem
        {
            Id = grant.Id,
            Name = grant.Name,
            DisplayHint = grant.DisplayHint,
            ExpiresOnUtc = grant.ExpiresOnUtc,
            ConsumedOnUtc = grant.ConsumedOnUtc,
            RevokedOnUtc = grant.RevokedOnUtc,
            PeerHost = grant.PeerHost,
            ConsumedIp = grant.ConsumedIp,
            IsUsable = grant.IsUsable(now),
            State = grant.RevokedOnUtc is not null ? "لغوشده"
                : grant.ConsumedOnUtc is not null ? "مصرف‌شده"
                : grant.ExpiresOnUtc <= now ? "منقضی"
                : "باز",
        }));
        return items;
    }
}

/*
 * Keeps a database list of phone numbers that SMS must not be sent to, all through one EF Core
 * context. Searches and counts read the list without tracking. AddAsync stores each number in the
 * International form the normalizer gives, and it calls FindBlockedAsync to skip numbers already
 * listed before inserting the rest. Removal deletes a row by id directly in the database. Gateway
 * reports of operator blacklisting enter through AddAsync with a fixed reason, source and note.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

public sealed class SmsBlocklistService(PlatformDbContext dbContext)
{
    /// <summary>
    /// The most recently blocked numbers, optionally filtered by a number or by text in the note.
    /// </summary>
    public async Task<IReadOnlyList<SmsBlockedNumber>> ListAsync(
        string? search, int take, CancellationToken cancellationToken)
    {
        // AsNoTracking is used because the rows are only read and handed back, never changed
        // through this context.
        var query = dbContext.Set<SmsBlockedNumber>().AsNoTracking();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // A search that parses as a phone number is converted to the same International form
            // the rows are stored under; any other text, such as words from a note, is searched
            // trimmed as typed.
            var term = SmsPhoneNumbers.TryNormalize(search, out var normalized)
                ? normalized.International
                : search.Trim();

            // Matched against the canonical key rather than `Equals`, so typing 3312... still finds it.
            query = query.Where(blocked => blocked.Recipient.Contains(term) || blocked.Note != null && blocked.Note.Contains(term));
        }

        // Rows come back newest first, and take is clamped to 1..500, so 0 or a negative value
        // returns one row and 1000 returns 500.
        return await query
            .OrderByDescending(blocked => blocked.CreatedOnUtc)
            .Take(int.Clamp(take, 1, 500))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken)
    {
        return await dbContext.Set<SmsBlockedNumber>().CountAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Those of the given recipients that are on the list, found with a single query.
    /// </summary>
    public async Task<IReadOnlySet<string>> FindBlockedAsync(IReadOnlyCollection<string> recipients, CancellationToken cancellationToken)
    {
        // An empty input returns an empty set without a database round trip.
        if (recipients.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Contains over the input collection becomes a single IN query, and matching is exact, so
        // callers must pass keys in the stored International form.
        var located = await dbContext.Set<SmsBlockedNumber>()
            .AsNoTracking()
            .Where(blocked => recipients.Contains(blocked.Recipient))
            .Select(blocked => blocked.Recipient)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The ordinal set matches the exact key comparison that callers such as AddAsync rely on.
        return located.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Records numbers on the list, skipping the ones already there, and returns how many were added.
    /// </summary>
    public async Task<Result<int>> AddAsync(
        IEnumerable<string> recipients,
        SmsBlockReason reason,
        string source,
        string? note,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(recipients);

        var normalized = SmsPhoneNumbers.NormalizeMany(recipients, out var invalid);
        if (normalized.Count == 0)
        {
            // If inputs were given but none normalized, the blocklist-specific error is returned;
            // if nothing usable was given at all, the shared no-recipients error is returned.
            return Result.Failure<int>(invalid.Count > 0
                ? new Error("sms.blocklist_invalid", "هیچ شمارهٔ معتبری در فهرست پیدا نشد.")
                : SmsErrors.NoRecipients);
        }

        // The keys use the same International form as the stored rows, so the lookup that follows
        // finds numbers that are already listed.
        var keys = normalized.Select(number => number.International).ToList();
        var existing = await FindBlockedAsync(keys, cancellationToken).ConfigureAwait(false);

        var rows = keys
            .Where(key => !existing.Contains(key))
            .Select(key => new SmsBlockedNumber
            {
                Recipient = key,
                Reason = reason,
                Source = source,
                Note = note,
            })
            .ToList();

        // When every number is already listed, the method returns success with zero and saves
        // nothing.
        if (rows.Count == 0)
        {
            return Result.Success(0);
        }

        dbContext.Set<SmsBlockedNumber>().AddRange(rows);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(rows.Count);
    }

    public async Task<Result> RemoveAsync(Guid id, CancellationToken cancellationToken)
    {
        // ExecuteDeleteAsync deletes in the database without loading the row and returns the
        // affected count, so an unknown id yields 0 and the failure below.
        var deleted = await dbContext.Set<SmsBlockedNumber>()
            .Where(blocked => blocked.Id == id)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        return deleted > 0
            ? Result.Success()
            : Result.Failure(new Error("sms.blocklist_missing", "این شماره در فهرست نبود."));
    }

    /// <summary>
    /// Records a number the gateway reported as being on the operator's blacklist.
    /// </summary>
    public async Task RecordGatewayBlacklistAsync(string recipient, CancellationToken cancellationToken)
    {
        // The Result from AddAsync is not passed on, so the caller gets no indication when the
        // number was already listed or failed to normalize.
        await AddAsync(
            [recipient],
            SmsBlockReason.GatewayBlacklisted,
            source: "gateway",
            note: "درگاه این شماره را در فهرست سیاه اپراتور گزارش کرد.",
            cancellationToken).ConfigureAwait(false);
    }
}

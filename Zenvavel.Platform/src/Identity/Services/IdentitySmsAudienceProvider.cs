/*
 * Builds SMS audience segments from identity data: one for all active users and one per role, each
 * identified by a string key. Handles recognises those keys, and CountAsync and ResolveAsync both
 * pass through Query, so a segment's count and its resolved recipients use the same filter.
 * Project shapes users into recipient profiles for both resolution and SearchAsync, which looks up
 * active users by phone number or text.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class IdentitySmsAudienceProvider(PlatformDbContext dbContext) : ISmsAudienceProvider
{
    private const string AllKey = "identity:all";
    private const string RolePrefix = "identity:role:";

    public async Task<IReadOnlyList<SmsAudienceSegment>> GetSegmentsAsync(
        CancellationToken cancellationToken = default)
    {
        var roles = await dbContext.Set<AppRole>()
            .AsNoTracking()
            .OrderBy(role => role.Name)
            .Select(role => new { role.Id, role.Name, role.Description })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Capacity is one slot for the all-users segment plus one per role; its Order of 10
        // against 100 for role segments places it first.
        var segments = new List<SmsAudienceSegment>(roles.Count + 1)
        {
            new(AllKey, "همهٔ کاربران فعال")
            {
                Description = "هر حساب فعالی که شمارهٔ موبایل ثبت\u200Cشده دارد.",
                Order = 10
            }
        };
        // The "D" format writes the hyphenated GUID, so a key looks like "identity:role:" followed
        // by 36 characters, which Query parses back with Guid.TryParse.
        segments.AddRange(roles.Select(role => new SmsAudienceSegment(RolePrefix + role.Id.ToString("D"),
            "نقش: " + role.Name)
        {
            Description = role.Description,
            Order = 100
        }));
        return segments;
    }

    /// <summary>
    /// Any key with the role prefix is accepted here even if its GUID part is malformed; Query then
    /// yields no users for it.
    /// </summary>
    public bool Handles(string segmentKey) =>
        segmentKey == AllKey || segmentKey?.StartsWith(RolePrefix, StringComparison.Ordinal) == true;

    public async Task<int> CountAsync(string segmentKey, CancellationToken cancellationToken = default)
        => await Query(segmentKey).CountAsync(cancellationToken).ConfigureAwait(false);

    public async IAsyncEnumerable<SmsRecipientProfile> ResolveAsync(
        string segmentKey,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Ordering by Id gives a stable order while rows are streamed one at a time.
        var users = Project(Query(segmentKey).OrderBy(user => user.Id));
        await using var enumerator = users.AsAsyncEnumerable()
            .WithCancellation(cancellationToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
            yield return enumerator.Current;
    }

    public async Task<IReadOnlyList<SmsRecipientProfile>> SearchAsync(
        string term,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        // A blank term returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(term))
            return [];

        var text = term.Trim();
        // A term that normalises as a phone number is matched against its national and
        // international forms; any other term is a substring match on display name, user name or
        // phone.
        var phone = SmsPhoneNumbers.TryNormalize(text, out var normalized)
            ? normalized
            : (SmsPhoneNumber?)null;
        var users = dbContext.Set<AppUser>().AsNoTracking().Where(user => user.IsActive);
        if (phone is null)
        {
            users = users.Where(user => (user.DisplayName != null && user.DisplayName.Contains(text))
                                        || (user.UserName != null && user.UserName.Contains(text))
                                        || (user.PhoneNumber != null && user.PhoneNumber.Contains(text)));
        }
        else
        {
            var number = phone.Value;
            users = users.Where(user => user.PhoneNumber != null
                                        && (user.PhoneNumber.Contains(number.National)
                                            || user.PhoneNumber.Contains(number.International)));
        }
        // take is clamped, so 0 becomes 1 and 500 becomes 100.
        return await Project(users.OrderBy(user => user.DisplayName))
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    private IQueryable<AppUser> Query(string segmentKey)
    {
        var users = dbContext.Set<AppUser>().AsNoTracking().Where(user => user.IsActive);
        if (segmentKey == AllKey)
            return users;
        if (segmentKey?.StartsWith(RolePrefix, StringComparison.Ordinal) == true
            && Guid.TryParse(segmentKey[RolePrefix.Length..], out var roleId))
        {
            // The member ids stay an IQueryable, so Contains becomes a subquery rather than
            // loading ids into memory.
            var members = dbContext.Set<IdentityUserRole<Guid>>().AsNoTracking()
                .Where(membership => membership.RoleId == roleId)
                .Select(membership => membership.UserId);
            return users.Where(user => members.Contains(user.Id));
        }

        // Unknown keys give an empty query instead of throwing, so CountAsync returns 0.
        return users.Where(_ => false);
    }

    /// <summary>
    /// The name falls back to UserName, then to an empty string.
    /// </summary>
    private static IQueryable<SmsRecipientProfile> Project(IQueryable<AppUser> users)
        => users.Select(user => new SmsRecipientProfile(user.Id,
            user.DisplayName ?? user.UserName ?? string.Empty,
            user.PhoneNumber, user.PhoneNumberConfirmed, user.IsActive));
}

/*
 * Reads SMS recipient details from the user table without change tracking. Each user becomes a
 * profile of id, name, phone number, phone-confirmed flag and active flag. The single and batch
 * lookups use the same projection, so both give the same shape. The name falls back from display
 * name to user name to an empty string.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Reads message recipients from the user store, projected as the audience provider projects them.</summary>
internal sealed class SmsRecipientDirectory(PlatformDbContext dbContext) : ISmsRecipientDirectory
{
    /// <summary>
    /// The result is null when no user has this id. The null-forgiving operator only bridges the
    /// Task&lt;T&gt; and Task&lt;T?&gt; types.
    /// </summary>
    public Task<SmsRecipientProfile?> FindAsync(Guid userId, CancellationToken cancellationToken = default)
        => dbContext.Users.AsNoTracking()
            .Where(user => user.Id == userId)
            .Select(user => new SmsRecipientProfile(user.Id,
                user.DisplayName ?? user.UserName ?? string.Empty,
                user.PhoneNumber, user.PhoneNumberConfirmed, user.IsActive))
            .FirstOrDefaultAsync(cancellationToken)!;

    public async Task<IReadOnlyDictionary<Guid, SmsRecipientProfile>> FindManyAsync(
        IReadOnlyCollection<Guid> userIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        // An empty input returns an empty dictionary without querying the database.
        if (userIds.Count == 0)
        {
            return new Dictionary<Guid, SmsRecipientProfile>();
        }

        // Duplicate ids are removed before the IN query. Ids with no matching user are simply
        // absent from the returned dictionary.
        var ids = userIds.Distinct().ToList();
        return await dbContext.Users.AsNoTracking()
            .Where(user => ids.Contains(user.Id))
            .Select(user => new SmsRecipientProfile(user.Id,
                user.DisplayName ?? user.UserName ?? string.Empty,
                user.PhoneNumber, user.PhoneNumberConfirmed, user.IsActive))
            .ToDictionaryAsync(profile => profile.UserId, cancellationToken)
            .ConfigureAwait(false);
    }
}

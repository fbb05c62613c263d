using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Settings;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Publishes the current site's scheduled posts whose time has come, oldest first, at most one
/// batch (<see cref="PostEditorialSettings.ScheduledPublisherBatchSize"/>) per call.
/// </summary>
public sealed class PostScheduledPublisher(
    PlatformDbContext dbContext,
    PostPublicationService publication,
    IPostTypeRegistry postTypes,
    ISettingsService settings,
    IClock clock)
{
    /// <summary>Returns how many posts were published.</summary>
    public async Task<int> PublishDueAsync(CancellationToken cancellationToken = default)
    {
        var options = await settings.GetAsync<PostEditorialSettings>(cancellationToken).ConfigureAwait(false);
        var now = clock.UtcNow;
        var due = await dbContext.Set<Post>()
            .Include(post => post.Translations)
            .Where(post => post.Status == PostStatus.Scheduled && post.ScheduledForUtc != null && post.ScheduledForUtc <= now)
            .OrderBy(post => post.ScheduledForUtc)
            .Take(Math.Clamp(options.ScheduledPublisherBatchSize, 1, 500))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var published = 0;
        foreach (var post in due)
        {
            publication.ApplyScheduledPublication(post);
            try
            {
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateConcurrencyException)
            {
                // An editor changed the post meanwhile; their save wins and the post is left as
                // they stored it.
                dbContext.Entry(post).State = EntityState.Detached;
                continue;
            }

            // A post whose type is no longer registered is published but gets no public route.
            if (postTypes.Find(post.PostType) is { } descriptor)
                await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken).ConfigureAwait(false);
            else
                await publication.DeactivatePublicStateAsync([post.Id], cancellationToken).ConfigureAwait(false);
            published++;
        }

        return published;
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Settings;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Publishes the current site's scheduled pages whose time has come, oldest first, at most one
/// batch (<see cref="PageEditorialSettings.ScheduledPublisherBatchSize"/>) per call.
/// </summary>
public sealed class PageScheduledPublisher(
    PlatformDbContext dbContext,
    PagePublicationService publication,
    ISettingsService settings,
    IClock clock,
    ILogger<PageScheduledPublisher> logger)
{
    /// <summary>Returns how many pages were published.</summary>
    public async Task<int> PublishDueAsync(CancellationToken cancellationToken = default)
    {
        var options = await settings.GetAsync<PageEditorialSettings>(cancellationToken).ConfigureAwait(false);
        var now = clock.UtcNow;
        var due = await dbContext.Set<Page>()
            .Include(page => page.Translations)
            .Where(page => page.Status == PageStatus.Scheduled && page.ScheduledForUtc != null && page.ScheduledForUtc <= now)
            .OrderBy(page => page.ScheduledForUtc)
            .Take(Math.Clamp(options.ScheduledPublisherBatchSize, 1, 500))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var published = 0;
        foreach (var page in due)
        {
            // The builder documents are frozen first; a page whose documents fail stays scheduled
            // and is retried on the next pass.
            var documents = await publication.PublishBuilderDocumentsAsync(page, cancellationToken).ConfigureAwait(false);
            if (documents.IsFailure)
            {
                logger.LogWarning("Scheduled page {PageId} was not published: {Error}", page.Id, documents.Error?.Message);
                continue;
            }

            publication.ApplyScheduledPublication(page);
            try
            {
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateConcurrencyException)
            {
                // An editor changed the page meanwhile; their save wins and the page is left as
                // they stored it.
                dbContext.Entry(page).State = EntityState.Detached;
                continue;
            }

            await publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
            published++;
        }

        return published;
    }
}

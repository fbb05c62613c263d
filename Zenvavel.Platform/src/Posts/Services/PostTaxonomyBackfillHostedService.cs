/*
 * When the host starts, walks each site scope and makes sure every post, including soft-deleted
 * ones, has the default "category" relations. It gathers the post ids first, then passes them to
 * the taxonomy service in batches. Stopping does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed class PostTaxonomyBackfillHostedService(ISiteScopeFactory siteScopes) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
        => siteScopes.ForEachSiteAsync(BackfillAsync, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private static async Task BackfillAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        var dbContext = services.GetRequiredService<PlatformDbContext>();
        var taxonomy = services.GetRequiredService<IContentTaxonomyService>();
        // Lifting the "SoftDelete" filter brings soft-deleted posts in too, so they also get
        // default relations.
        var ids = await dbContext.Set<Post>()
            .IgnoreQueryFilters(["SoftDelete"])
            .AsNoTracking()
            .Select(post => post.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Batches of 500 ids: 1,250 posts give calls of 500, 500 and 250.
        foreach (var chunk in ids.Chunk(500))
            await taxonomy.EnsureDefaultRelationsAsync("category", "post", chunk, cancellationToken).ConfigureAwait(false);
    }
}

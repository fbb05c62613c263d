/*
 * Gathers the draft and published version ids that page documents point to, so revision retention
 * keeps those revisions. The overload without an id scans every document that has at least one
 * current version. The other overload reads only the document with the given id. Both load
 * untracked projections of the two nullable version columns into a hash set, so an id that is both
 * draft and published appears once.
 */
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;

using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>Reports draft and published page-builder document roots as revision-retention pins.</summary>
public sealed class PageBuilderRevisionPinProvider : IRevisionPinProvider
{
    /// <summary>
    /// Used only for read queries; nothing is saved through it.
    /// </summary>
    private readonly PlatformDbContext _dbContext;

    /// <summary>Creates the provider around the Platform EF Core context.</summary>
    public PageBuilderRevisionPinProvider(PlatformDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <inheritdoc />
    public string EntityType => "page-document";

    /// <inheritdoc />
    public async Task<IReadOnlySet<Guid>> GetPinnedRevisionIdsAsync(CancellationToken cancellationToken = default)
    {
        var pinned = new HashSet<Guid>();
        // Only the two id columns are loaded, and documents with neither version set are filtered
        // out in the database.
        var ids = await _dbContext.Set<PageDocument>()
            .AsNoTracking()
            .Where(document => document.CurrentDraftVersionId != null || document.CurrentPublishedVersionId != null)
            .Select(document => new { document.CurrentDraftVersionId, document.CurrentPublishedVersionId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var id in ids)
        {
            // Null columns are skipped, so a document with only a published version adds one id.
            if (id.CurrentDraftVersionId is { } draft)
            {
                pinned.Add(draft);
            }

            if (id.CurrentPublishedVersionId is { } published)
            {
                pinned.Add(published);
            }
        }

        return pinned;
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<Guid>> GetPinnedRevisionIdsAsync(Guid entityId, CancellationToken cancellationToken = default)
    {
        var ids = await _dbContext.Set<PageDocument>()
            .AsNoTracking()
            .Where(document => document.Id == entityId)
            .Select(document => new { document.CurrentDraftVersionId, document.CurrentPublishedVersionId })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // An unknown entity id pins nothing and returns an empty set rather than failing.
        if (ids is null)
        {
            return new HashSet<Guid>();
        }

        var pinned = new HashSet<Guid>();
        if (ids.CurrentDraftVersionId is { } draft)
        {
            pinned.Add(draft);
        }

        if (ids.CurrentPublishedVersionId is { } published)
        {
            pinned.Add(published);
        }

        return pinned;
    }
}

/*
 * Reads workflow definitions from the platform database, turning each row into a detached
 * WorkflowDefinitionRecord through one shared no-tracking projection. Lookups by id and by id plus
 * version go straight to the database, with the version compared in memory after the id read. Only
 * the active-by-kind lookup goes through the hybrid cache, keyed per site and tagged so all
 * active-kind entries can be removed by that one tag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// The platform's <see cref="IWorkflowDefinitionStore"/>. Active-by-kind is the hot lookup, so it
/// is cached per site for thirty minutes under a shared tag.
/// </summary>
internal sealed class WorkflowDefinitionStore(
    PlatformDbContext db,
    HybridCache cache,
    ISiteContext siteContext) : IWorkflowDefinitionStore
{
    /// <summary>
    /// Yields null when no row has the id.
    /// </summary>
    public async Task<WorkflowDefinitionRecord?> FindAsync(Guid id, CancellationToken cancellationToken = default) =>
        await Project(db.Set<WorkflowDefinition>().Where(definition => definition.Id == id))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    public async Task<WorkflowDefinitionRecord?> FindActiveAsync(string kind, CancellationToken cancellationToken = default)
    {
        // Checked before the cache key is built, so a blank kind never reaches the cache or the
        // query.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        // Site-scoped: each shell resolves its own active version of the same kind.
        var key = SiteCacheKey.For(siteContext, $"workflow:active:{kind}");
        // The kind travels as the state argument, so the factory reads it from state instead of
        // capturing it; the factory queries the database only on a cache miss.
        return await cache.GetOrCreateAsync(
            key,
            kind,
            async (state, token) => await Project(
                    db.Set<WorkflowDefinition>().Where(definition => definition.Kind == state && definition.IsActive))
                .FirstOrDefaultAsync(token).ConfigureAwait(false),
            new HybridCacheEntryOptions { Expiration = TimeSpan.FromMinutes(30) },
            new[] { "zenvavel-workflow-active" },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<WorkflowDefinitionRecord?> FindVersionAsync(
        Guid definitionId,
        int version,
        CancellationToken cancellationToken = default)
    {
        // Uncached: the definition is read by id and returned only when its version matches.
        var definition = await FindAsync(definitionId, cancellationToken).ConfigureAwait(false);
        // Because an id names one row, a mismatch returns null rather than looking for another
        // row: asking for version 3 when the row holds version 4 gives null, the same as a missing
        // id.
        return definition is not null && definition.Version == version ? definition : null;
    }

    /// <summary>
    /// The Select runs in the query, so only the listed columns are read, and AsNoTracking keeps
    /// the results out of the context's change tracker.
    /// </summary>
    private static IQueryable<WorkflowDefinitionRecord> Project(IQueryable<WorkflowDefinition> query) =>
        query.AsNoTracking().Select(definition => new WorkflowDefinitionRecord
        {
            Id = definition.Id,
            Kind = definition.Kind,
            Name = definition.Name,
            Description = definition.Description,
            Version = definition.Version,
            Status = definition.Status,
            GraphJson = definition.GraphJson,
            IsActive = definition.IsActive,
            CreatedOnUtc = definition.CreatedOnUtc,
            PublishedOnUtc = definition.PublishedOnUtc,
            PublishedById = definition.PublishedById,
            RowVersion = definition.RowVersion
        });
}

namespace Zenvavel.Framework.Core.Content;

/// <summary>The public paths (per culture) of pages, posts and other routable content.</summary>
public interface IContentRouteService
{
    /// <summary>Creates or updates the item's path in a culture; an active path may not be reserved.</summary>
    Task UpsertRouteAsync(string entityType, Guid entityId, string culture, string slug, bool isActive, CancellationToken cancellationToken = default);

    Task DeactivateRoutesAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    Task DeactivateRoutesAsync(string entityType, IReadOnlyCollection<Guid> entityIds, CancellationToken cancellationToken = default);

    /// <summary>The item an active path points at, or null.</summary>
    Task<ResolvedRoute?> ResolveAsync(string culture, string slug, CancellationToken cancellationToken = default);

    /// <summary>The item's active paths in every culture.</summary>
    Task<IReadOnlyList<CultureSlug>> GetEntityRoutesAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    /// <summary>Whether a path is neither reserved nor taken by another item's active route.</summary>
    Task<bool> IsSlugAvailableAsync(string culture, string slug, Guid? excludingEntityId = null, CancellationToken cancellationToken = default);
}

namespace Zenvavel.Framework.Core.Theming;

/// <summary>The current site's reusable layout parts.</summary>
public interface ISiteLayoutPartCatalog
{
    /// <summary>All parts, or those of one kind.</summary>
    Task<IReadOnlyList<SiteLayoutPartOption>> ListAsync(SiteLayoutPartKind? kind = null, CancellationToken cancellationToken = default);

    Task<SiteLayoutPartOption?> FindAsync(Guid id, CancellationToken cancellationToken = default);
}

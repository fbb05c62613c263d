namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Resolves media-library images for widgets and content.</summary>
public interface IWidgetMediaProvider
{
    Task<WidgetMediaAsset?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Ids that are unknown or not images have no entry in the result.</summary>
    Task<IReadOnlyDictionary<Guid, WidgetMediaAsset>> FindManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetMediaAsset>> SearchAsync(string? term, int take, CancellationToken cancellationToken = default);
}

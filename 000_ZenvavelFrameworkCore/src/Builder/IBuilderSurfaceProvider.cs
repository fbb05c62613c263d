using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Builder;

/// <summary>Stores the documents of one builder surface.</summary>
public interface IBuilderSurfaceProvider
{
    BuilderSurfaceDescriptor Descriptor { get; }

    Task<IReadOnlyList<BuilderSurfaceEntry>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the normalized document JSON under the key.</summary>
    Task<Result> SaveAsync(string key, string documentJson, CancellationToken cancellationToken = default);

    Task<Result> ResetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enters a scope in which a preview of the key's document renders with its data; null when
    /// the surface needs none.
    /// </summary>
    ValueTask<IAsyncDisposable?> EnterPreviewScopeAsync(string key, CancellationToken cancellationToken = default);
}

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Core.Builder;

/// <summary>Stores the documents of one builder surface.</summary>
public interface IBuilderSurfaceProvider
{
    BuilderSurfaceDescriptor Descriptor { get; }

    Task<IReadOnlyList<BuilderSurfaceEntry>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>The document under the key; null when the surface has no such key.</summary>
    Task<BuilderSurfaceDocument?> LoadAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Saves the normalized document JSON under the key.</summary>
    Task<Result> SaveAsync(string key, string documentJson, CancellationToken cancellationToken = default);

    Task<Result> ResetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enters a scope in which a preview of the key's document renders with its data; null when
    /// the surface needs none.
    /// </summary>
    ValueTask<IAsyncDisposable?> EnterPreviewScopeAsync(string key, CancellationToken cancellationToken = default);
}

/*
 * Lists builder surface descriptors and looks up one surface's provider by its id.
 */
namespace Zenvavel.Framework.Core.Builder;

public interface IBuilderSurfaceRegistry
{
    IReadOnlyList<BuilderSurfaceDescriptor> All { get; }

    IBuilderSurfaceProvider? Find(string? surfaceId);
}

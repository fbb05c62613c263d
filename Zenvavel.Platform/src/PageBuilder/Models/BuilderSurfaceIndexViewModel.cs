/*
 * Holds data for a builder surface index view, pairing each surface descriptor with its list of
 * entries.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record BuilderSurfaceListItem(
    Framework.Core.Builder.BuilderSurfaceDescriptor Descriptor,
    IReadOnlyList<Framework.Core.Builder.BuilderSurfaceEntry> Entries);

public sealed class BuilderSurfaceIndexViewModel
{
    /// <summary>
    /// Defaults to an empty array, so a view model built without setting Surfaces enumerates as
    /// zero items rather than null.
    /// </summary>
    public IReadOnlyList<BuilderSurfaceListItem> Surfaces { get; init; } = Array.Empty<BuilderSurfaceListItem>();
}

namespace Zenvavel.Framework.Core.Builder;

/// <summary>
/// A builder surface: a data-driven document a module lets editors lay out with the page builder
/// (a header, a checkout, ...), addressed by surface id and document key.
/// </summary>
public sealed record BuilderSurfaceDescriptor
{
    public required string SurfaceId { get; init; }

    public required string DisplayName { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    public required string RequiredPermission { get; init; }

    public string? BackUrl { get; init; }

    public string? BackTitle { get; init; }

    public bool AllowsBlockReferences { get; init; }

    /// <summary>Widgets a document must contain before it can be saved (matched ignoring case).</summary>
    public IReadOnlyList<string> RequiredWidgets { get; init; } = [];
}

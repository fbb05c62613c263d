namespace Zenvavel.Framework.Core.Panels;

/// <summary>A panel (an MVC area with its own home, menu and access permission).</summary>
public sealed record PanelDescriptor
{
    public required string Id { get; init; }

    public required string Area { get; init; }

    public required string DisplayName { get; init; }

    public required string HomeUrl { get; init; }

    /// <summary>Blank means the panel needs no permission.</summary>
    public string? AccessPermission { get; init; }

    public string? MenuLabel { get; init; }

    public bool AllowThemeMenuContributions { get; init; }

    public bool AllowThemeViewOverrides { get; init; }

    /// <summary>The panel's addresses may carry a content-culture prefix.</summary>
    public bool IsCultureAware { get; init; }

    public int Order { get; init; }
}

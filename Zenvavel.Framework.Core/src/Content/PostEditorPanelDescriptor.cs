namespace Zenvavel.Framework.Core.Content;

/// <summary>An extra panel a feature adds to the post or page editor, rendered by a view component.</summary>
public sealed record PostEditorPanelDescriptor
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>The view component that renders the panel; it receives a <see cref="PostEditorPanelContext"/>.</summary>
    public required string ComponentName { get; init; }

    public PostEditorPanelPlacement Placement { get; init; }

    public int Order { get; init; }

    /// <summary>The permission needed to see the panel; null shows it to every editor.</summary>
    public string? RequiredPermission { get; init; }

    /// <summary>The post types ("page" for pages) the panel appears for; empty means all.</summary>
    public IReadOnlyList<string> PostTypes { get; init; } = [];

    public bool IsEnabled { get; init; } = true;
}

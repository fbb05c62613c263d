namespace Zenvavel.Framework.Core.Admin;

/// <summary>An admin menu entry; the admin menu is the admin panel's menu.</summary>
public sealed record AdminMenuItem
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string? PanelId { get; init; }

    public string? Url { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    public string? RequiredPermission { get; init; }

    public IReadOnlyList<AdminMenuItem> Children { get; init; } = [];
}

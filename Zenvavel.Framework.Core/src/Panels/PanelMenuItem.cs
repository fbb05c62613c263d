namespace Zenvavel.Framework.Core.Panels;

/// <summary>
/// One entry of a panel menu. A root without a PanelId belongs to the admin panel; children
/// inherit their parent's panel. A linked item must name the permission that guards it.
/// </summary>
public sealed record PanelMenuItem
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string? PanelId { get; init; }

    public string? Url { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    public string? RequiredPermission { get; init; }

    public IReadOnlyList<PanelMenuAction> Actions { get; init; } = [];

    public IReadOnlyList<PanelMenuItem> Children { get; set; } = [];

    /// <summary>The plugin that contributed the item, stamped by the registry.</summary>
    public string? OwnerPluginId { get; init; }
}

namespace Zenvavel.Framework.Core.Settings;

/// <summary>An operation a settings section offers besides saving, with its own input fields.</summary>
public sealed class SettingsActionDescriptor
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Icon { get; init; } = string.Empty;

    /// <summary>The permission the action needs on the web panel.</summary>
    public string? Permission { get; init; }

    /// <summary>The permission the action needs from the mobile app; null keeps it off mobile.</summary>
    public string? MobilePermission { get; init; }

    public bool Destructive { get; init; }

    public string? ConfirmMessage { get; init; }

    /// <summary>The client should reload the section's values after the action.</summary>
    public bool RefreshesValues { get; init; }

    public int Order { get; init; }

    public IReadOnlyList<SettingsField> Fields { get; init; } = [];
}

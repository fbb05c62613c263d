namespace Zenvavel.Framework.Core.Api;

/// <summary>A settings section's place in the mobile app, with its own permissions.</summary>
public sealed class MobileSettingsAccess
{
    public required string ReadPermission { get; init; }

    public required string WritePermission { get; init; }

    /// <summary>The title <see cref="ReadPermission"/> is declared with.</summary>
    public required string ReadPermissionTitle { get; init; }

    /// <summary>The title <see cref="WritePermission"/> is declared with.</summary>
    public required string WritePermissionTitle { get; init; }

    public string? Icon { get; init; }

    /// <summary>The menu title; null uses the section title.</summary>
    public string? MenuTitle { get; init; }

    public int MenuOrder { get; init; }
}

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>
/// What the app shows for a module's screen. Reading needs ReadPermission; writing needs
/// WritePermission, and a screen without one is read-only.
/// </summary>
public sealed record MobileScreenDescriptor
{
    /// <summary>A single url-safe path segment, unique across modules.</summary>
    public required string Key { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; } = string.Empty;

    public string? Icon { get; init; }

    public required MobileScreenSection Section { get; init; }

    public int MenuOrder { get; init; }

    /// <summary>The heading the screen's permissions are listed under on the role screen.</summary>
    public required string PermissionCategory { get; init; }

    public required string ReadPermission { get; init; }

    public required string ReadPermissionTitle { get; init; }

    public string? WritePermission { get; init; }

    public string? WritePermissionTitle { get; init; }
}

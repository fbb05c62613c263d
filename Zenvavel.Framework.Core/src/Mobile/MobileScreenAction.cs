namespace Zenvavel.Framework.Core.Mobile;

/// <summary>An operation a screen offers, guarded by its own permission.</summary>
public sealed record MobileScreenAction
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public MobileActionScope Scope { get; init; }

    /// <summary>Whether one run may take more than one row.</summary>
    public bool AllowsMany { get; init; }

    public bool Destructive { get; init; }

    public string? ConfirmMessage { get; init; }

    /// <summary>Whether the app reloads the screen after the action.</summary>
    public bool RefreshesData { get; init; }

    /// <summary>The input the action asks for; null when it asks for none.</summary>
    public MobileRecordSchema? Fields { get; init; }

    public int Order { get; init; }

    public required string Permission { get; init; }

    public required string PermissionTitle { get; init; }
}

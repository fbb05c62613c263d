namespace Zenvavel.Framework.Core.Mobile;

/// <summary>An action as the app receives it, listed only when the user holds its permission.</summary>
public sealed record MobileScreenActionView(
    string Id,
    string Title,
    string? Description,
    string? Icon,
    MobileActionScope Scope,
    bool AllowsMany,
    bool Destructive,
    string? ConfirmMessage,
    bool RefreshesData,
    MobileRecordSchema? Fields);

using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>
/// An operation a client can perform inside a settings group, with its own
/// input fields.
/// </summary>
public sealed record MobileSettingsAction(string Id, string Title, string Description, string Icon, bool Destructive,
    string? ConfirmMessage, bool RefreshesValues, IReadOnlyList<SettingsField> Fields);

using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>A settings section as the mobile Settings screen lists it.</summary>
/// <param name="Key">Section key.</param>
/// <param name="Title">Menu title (overridden by <c>MobileGroup</c>'s title when set).</param>
/// <param name="Description">Short description.</param>
/// <param name="Icon">Icon key; null uses the generic settings icon.</param>
/// <param name="CanWrite">Whether the caller may save or run actions in the section.</param>
/// <param name="Revision">Schema revision; the value handed out also carries the
/// stamp, and the app can use it to detect a section that changed shape.</param>
public sealed partial record MobileSettingsSectionItem(
    string Key,
    string Title,
    string? Description,
    string? Icon,
    bool CanWrite,
    string? Revision);

/// <summary>A section opened on mobile: its descriptor, its current values, and the
/// action ids the caller may run.</summary>
/// <param name="Key">Section key.</param>
/// <param name="Title">Menu title.</param>
/// <param name="Description">Short description.</param>
/// <param name="CanWrite">Whether the caller may save.</param>
/// <param name="Values">Section values; <c>null</c> when no section ships for the key.</param>
/// <param name="Schema">The section's schema (settings form descriptor), when a
/// section ships — the app renders every input natively from it.</param>
/// <param name="Actions">Actions the caller may run here: mobile-eligible and
/// permitted.</param>
public sealed record MobileSettingsDetail(
    string Key,
    string Title,
    string? Description,
    bool CanWrite,
    object? Values,
    SettingsSchema? Schema,
    IReadOnlyList<MobileSettingsAction> Actions);

/// <summary>The outcome of a mobile settings action.</summary>
/// <param name="Message">Short result message for the caller.</param>
/// <param name="Data">Result payload keyed by field ids; <c>null</c> when none.</param>
public sealed record MobileSettingsActionOutcome(
    string Message,
    IReadOnlyDictionary<string, object?>? Data);

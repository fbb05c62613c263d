/*
 * Describes a package's licence status, activation, expiry and update window, and turns the status
 * and grant mode into Persian labels for display.
 */
namespace Zenvavel.Framework.Core.Extensions;

public sealed record ExtensionLicenseInfo(
    bool Licensed,
    string Status,
    string Message,
    bool RequiresLicense,
    string? PackageName,
    string? CodeHint,
    string? GrantMode,
    DateTime? ActivatedAtUtc,
    DateTime? ExpiresAtUtc,
    int? RemainingDays,
    DateTime? UpdatesUntilUtc,
    int? RemainingUpdateDays,
    bool UpdatesIncluded,
    DateTime? LastValidatedAtUtc,
    long ValidationCount)
{
    /// <summary>
    /// A status outside the four known codes is shown as its raw text.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "active" => "فعال",
        "expired" => "منقضی‌شده",
        "revoked" => "لغوشده",
        "none" => "بدون لایسنس",
        _ => Status,
    };

    public string GrantModeLabel => ExtensionGrantSources.Label(GrantMode);
}

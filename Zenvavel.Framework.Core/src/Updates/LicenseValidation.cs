namespace Zenvavel.Framework.Core.Updates;

/// <summary>The update service's answer on a licence code before installing. Entitlements are comma-separated keys.</summary>
public sealed record LicenseValidation(
    bool Valid,
    string Message,
    string? Edition,
    int? LicenseDays,
    DateTime? ExpiresAtUtc,
    int? RemainingActivations,
    bool FreeAvailable,
    int? FreeLicenseDays,
    string? Entitlements,
    string? FreeEntitlements,
    bool IsDevelopment);

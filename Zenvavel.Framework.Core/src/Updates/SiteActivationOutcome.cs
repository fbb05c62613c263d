/*
 * Result of a site activation: message, transfer and identity-rotation flags, edition and expiry.
 */
namespace Zenvavel.Framework.Core.Updates;

public sealed record SiteActivationOutcome(
    string Message,
    bool TransferPending,
    bool IdentityRotated,
    string? Edition,
    DateTime? LicenseExpiresAtUtc);

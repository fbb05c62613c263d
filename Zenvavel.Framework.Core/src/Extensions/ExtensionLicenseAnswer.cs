/*
 * Result of checking or redeeming a licence code for a package.
 */
namespace Zenvavel.Framework.Core.Extensions;

public sealed record ExtensionLicenseAnswer(
    bool Granted,
    string ErrorCode,
    string Message,
    string Source,
    DateTime? ExpiresAtUtc,
    DateTime? UpdatesUntilUtc);

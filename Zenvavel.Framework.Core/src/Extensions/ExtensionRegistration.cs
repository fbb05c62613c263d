/*
 * Carries the registration result, resolved version and package metadata; Refused builds a failed
 * verdict from a reason code.
 */
namespace Zenvavel.Framework.Core.Extensions;

/// <summary>The repository's provenance verdict on one package version.</summary>
public sealed record ExtensionRegistration(
    bool Registered,
    string Reason,
    string Message,
    ModuleLicenseTier Tier,
    string? ResolvedVersion,
    DateTime? PublishedAtUtc,
    string? DisplayName,
    string? Author)
{
    /// <summary>
    /// A refusal treats the package as LicenseRequired and leaves version and metadata null, taking
    /// its message from ExtensionRegistrationReasons.
    /// </summary>
    public static ExtensionRegistration Refused(string reason) =>
        new(false, reason, ExtensionRegistrationReasons.Describe(reason), ModuleLicenseTier.LicenseRequired, null, null, null, null);
}

/*
 * Checks where a third-party package came from by posting its kind, id, version and optional
 * archive hash to the registry service, then turning the reply into an ExtensionRegistration. The
 * checks run in a fixed order: the bypass accepts the package at Standard tier, an unregistered
 * site is refused, and only then is the package id validated. A malformed id is the only case that
 * returns a failed Result. A transport failure is logged and becomes a "service_unavailable"
 * refusal, and every other reply becomes a successful registration.
 */
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Package-provenance check for third-party extensions against the registry service. A site that is not
/// registered, or a service that cannot be reached, yields a refusal; the development bypass skips the check.
/// </summary>
public sealed class ExtensionRegistryVerifier : IExtensionRegistryVerifier
{
    private readonly ExtensionLicenseClient _client;
    private readonly ISiteLicenseBypass _bypass;
    private readonly ILogger<ExtensionRegistryVerifier> _logger;

    public ExtensionRegistryVerifier(
        ExtensionLicenseClient client,
        ISiteLicenseBypass bypass,
        ILogger<ExtensionRegistryVerifier> logger)
    {
        _client = client;
        _bypass = bypass;
        _logger = logger;
    }

    /// <summary>
    /// Reads the bypass each time it is used, so a change to the bypass takes effect on the next
    /// call.
    /// </summary>
    public bool IsBypassed => _bypass.IsEnabled;

    public async Task<Result<ExtensionRegistration>> VerifyAsync(
        ExtensionKind kind,
        string packageId,
        string version,
        string? archiveSha256,
        CancellationToken cancellationToken = default)
    {
        // Development bypass: the package is accepted without asking the service, and the message says so.
        if (IsBypassed)
        {
            return Result.Success(new ExtensionRegistration(
                true,
                "ok",
                "حالت توسعه: بررسی اصالت بسته انجام نشد.",
                ModuleLicenseTier.Standard,
                version,
                null, null, null));
        }

        // This check comes before id validation, so an unregistered site gets "not_registered"
        // even for a malformed id.
        if (!_client.IsRegistered)
        {
            return Result.Success(ExtensionRegistration.Refused("not_registered"));
        }

        if (!ExtensionIdentity.IsCanonicalId(packageId))
        {
            return Result.Failure<ExtensionRegistration>(
                new Error("registry.identity", "شناسهٔ بسته معتبر نیست."));
        }

        // Every kind other than Theme is sent as "plugin".
        var payload = new
        {
            kind = kind == ExtensionKind.Theme ? "theme" : "plugin",
            packageId,
            version,
            archiveSha256,
        };

        var response = await _client.PostAsync<VerifyResponse>(
            "api/site/extension-registry/verify", payload, cancellationToken).ConfigureAwait(false);

        // An unreachable service still yields a success Result holding a refusal, so callers see a
        // refused package rather than an error.
        if (response.IsFailure)
        {
            _logger.LogWarning(
                "Provenance check for {Kind}/{PackageId} could not reach the service: {Reason}.",
                payload.kind, packageId, response.Error.Code);
            return Result.Success(ExtensionRegistration.Refused("service_unavailable"));
        }

        VerifyResponse body = response.Value;
        if (!body.Registered)
        {
            _logger.LogWarning(
                "Provenance check refused {Kind}/{PackageId} {Version}: {Reason}.",
                payload.kind, packageId, version, body.Reason);
        }

        // A null reason becomes "unknown_package" even when Registered is true, while Describe
        // receives the raw, possibly null, reason.
        string reason = body.Reason ?? "unknown_package";

        return Result.Success(new ExtensionRegistration(
            body.Registered,
            reason,
            string.IsNullOrWhiteSpace(body.Message) ? ExtensionRegistrationReasons.Describe(body.Reason) : body.Message!,
            ModuleLicenseTiers.Parse(body.LicenseTier),
            body.ResolvedVersion,
            body.PublishedAtUtc,
            body.DisplayName,
            body.Author));
    }

    /// <summary>
    /// Shape of the reply that PostAsync is asked to produce for the verify endpoint.
    /// </summary>
    private sealed record VerifyResponse(
        bool Registered,
        string? Reason,
        string? Message,
        string? LicenseTier,
        Guid? ReleaseId,
        string? ResolvedVersion,
        DateTime? PublishedAtUtc,
        string? Sha256,
        string? PlatformVersionRange,
        string? DisplayName,
        string? Author,
        bool RequiresLicense);
}

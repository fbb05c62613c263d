/*
 * Declares the licence calls for one extension package, each addressed by an ExtensionKind and
 * package id and answered with a Result, plus one bulk refresh of stored grants.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Updates;

public interface IExtensionLicenseClient
{
    bool IsRegistered { get; }

    /// <summary>
    /// CheckAsync and RedeemAsync take the same arguments, including an optional code, and return
    /// the same answer type.
    /// </summary>
    Task<Result<ExtensionLicenseAnswer>> CheckAsync(ExtensionKind kind, string packageId, string? code, CancellationToken cancellationToken = default);

    Task<Result<ExtensionLicenseAnswer>> RedeemAsync(ExtensionKind kind, string packageId, string? code, CancellationToken cancellationToken = default);

    /// <summary>Refreshes every stored grant; the value is how many were renewed.</summary>
    Task<Result<int>> RefreshAsync(CancellationToken cancellationToken = default);

    Task<Result<ExtensionLicenseInfo>> GetInfoAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default);

    Task<Result> ReportInstalledAsync(ExtensionKind kind, string packageId, string version, string action, string source, CancellationToken cancellationToken = default);
}

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>The signed calls this site makes to the update/licence service.</summary>
public interface IUpdateServiceClient
{
    bool IsRegistered { get; }

    /// <summary>Registers this host with a licence code; the service issues the site identity and first lease.</summary>
    Task<Result<SiteRegistration>> RegisterAsync(string host, string siteUrl, string version, string? licenseCode, CancellationToken cancellationToken = default);

    /// <summary>Asks the service about a licence code (or the free tier when null) before installing.</summary>
    Task<Result<LicenseValidation>> ValidateLicenseAsync(string host, string siteUrl, string? licenseCode, CancellationToken cancellationToken = default);

    /// <summary>Fetches a lease that carries the given validation nonce.</summary>
    Task<Result<SignedLease>> GetLeaseAsync(string validationNonce, CancellationToken cancellationToken = default);

    /// <summary>Sends the heartbeat; the service answers with a fresh lease.</summary>
    Task<Result<SignedLease>> SendHeartbeatAsync(string version, IReadOnlyList<InstalledExtensionReport>? installedPackages, IReadOnlyList<GuideTopicReport>? guideTopics, CancellationToken cancellationToken = default);

    Task<Result> ReportSightingAsync(SiteSightingReport report, CancellationToken cancellationToken = default);

    Task<Result<UpdateServicePing>> PingAsync(CancellationToken cancellationToken = default);

    /// <summary>Pings with the given settings rather than the current ones.</summary>
    Task<Result<UpdateServicePing>> PingAsync(UpdateOptions options, CancellationToken cancellationToken = default);

    Task<Result<LatestVersionInfo>> GetLatestAsync(CancellationToken cancellationToken = default);

    Task<Result<LatestVersionInfo>> GetLatestAsync(UpdateOptions options, CancellationToken cancellationToken = default);

    /// <summary>Downloads a package to a file, refusing more than <paramref name="maxBytes"/>.</summary>
    Task<Result> DownloadAsync(string downloadUrl, string destinationFilePath, long maxBytes, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<MobileAppDownload>>> GetMobileAppDownloadsAsync(CancellationToken cancellationToken = default);

    Task<Result<MobileAppPackage>> OpenMobileAppDownloadAsync(string appKey, CancellationToken cancellationToken = default);
}

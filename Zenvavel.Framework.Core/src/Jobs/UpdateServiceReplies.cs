namespace Zenvavel.Framework.Core.Jobs;

/// <summary>The newest platform release the update service offers this site.</summary>
public sealed record LatestVersionInfo
{
    /// <summary>Whether the service offers a release at all.</summary>
    public bool Available { get; init; }

    public string Version { get; init; } = string.Empty;

    /// <summary>The service's own judgement that <see cref="Version"/> is newer than the site's.</summary>
    public bool IsNewer { get; init; }

    public string? Channel { get; init; }

    public string? ReleaseNotes { get; init; }

    public DateTime? PublishedAtUtc { get; init; }

    public string DownloadUrl { get; init; } = string.Empty;

    public long FileSizeBytes { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    /// <summary>A newer release is registered but its package file is missing.</summary>
    public bool PackageUnavailable { get; init; }

    /// <summary>The release whose package is missing.</summary>
    public string? UnavailableVersion { get; init; }
}

/// <summary>The update service's answer to a ping: its clock and the domain it has on record for the site.</summary>
public sealed record UpdateServicePing(DateTime ServerTimeUtc, string? Domain);

/// <summary>A recipient an SMS send refused, with a reason code and a message for people.</summary>
public sealed record SmsRejectedRecipient(string Recipient, string Reason, string Message);

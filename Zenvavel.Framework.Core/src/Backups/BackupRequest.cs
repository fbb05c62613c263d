using System.IO.Compression;

namespace Zenvavel.Framework.Core.Backups;

/// <summary>What to back up and where to keep it.</summary>
public sealed record BackupRequest
{
    public BackupKind Kind { get; init; }

    public IReadOnlyList<BackupSegmentSelection> Segments { get; init; } = [];

    public string? Note { get; init; }

    /// <summary>Encrypts sensitive segments; null writes them unencrypted.</summary>
    public string? Passphrase { get; init; }

    /// <summary>Null uses the configured compression.</summary>
    public CompressionLevel? Compression { get; init; }

    public IReadOnlyList<BackupDestinationKind> Destinations { get; init; } = [BackupDestinationKind.Local];

    /// <summary>The remote destination when <see cref="Destinations"/> holds <see cref="BackupDestinationKind.RemoteTarget"/>.</summary>
    public Guid? RemoteTargetId { get; init; }
}

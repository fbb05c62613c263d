using System.IO.Compression;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// Passphrase has no usable default and must be set in an initializer. Compression defaults to
/// CompressionLevel.Optimal, and both size limits default to 0, so rotation and the free-space
/// check stay off unless set.
/// </summary>
public sealed record BackupArchiveWriterOptions
{
    /// <summary>Master passphrase; sensitive payload entries are sealed under a per-archive data key wrapped by it.</summary>
    public string Passphrase { get; init; } = null!;

    /// <summary>PBKDF2-SHA512 iteration count used to derive the wrapping key from the passphrase.</summary>
    public int Pbkdf2Iterations { get; init; } = 600_000;

    /// <summary>Plaintext bytes per encrypted chunk (default 1 MiB).</summary>
    public int ChunkSize { get; init; } = 1024 * 1024;

    /// <summary>ZIP entry compression, applied before encryption.</summary>
    public CompressionLevel Compression { get; init; }

    /// <summary>I/O buffer size in bytes (default 128 KiB).</summary>
    public int BufferSize { get; init; } = 128 * 1024;

    /// <summary>Rotation threshold per archive file; 0 disables rotation.</summary>
    public long MaxArchiveBytes { get; init; }

    /// <summary>Fail when the archive volume has less free space than this; 0 disables the check.</summary>
    public long MinimumFreeDiskBytes { get; init; }
}

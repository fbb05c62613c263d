using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// Opens an archive written by <see cref="BackupArchiveWriter"/>: reads its manifest, checks the
/// stored digests, unlocks the content key with the passphrase and reads segments back.
/// </summary>
public sealed class BackupArchiveReader : IDisposable
{
    private readonly FileStream _file;
    private readonly ZipArchive _zip;
    private readonly BackupKeyEnvelope? _envelope;
    private BackupCipherKey? _key;

    private BackupArchiveReader(FileStream file, ZipArchive zip, BackupManifest manifest, BackupKeyEnvelope? envelope)
    {
        _file = file;
        _zip = zip;
        Manifest = manifest;
        _envelope = envelope;
    }

    public BackupManifest Manifest { get; }

    /// <summary>Opens the archive at <paramref name="path"/>; a file that is not a readable archive is a failure, not an exception.</summary>
    public static Result<BackupArchiveReader> Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        FileStream? file = null;
        ZipArchive? zip = null;
        try
        {
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
            zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true);
            var manifest = ReadJson<BackupManifest>(zip, BackupArchiveLayout.ManifestEntry);
            if (manifest is null)
            {
                zip.Dispose();
                file.Dispose();
                return Result.Failure<BackupArchiveReader>(new Error("backup.invalid", "این فایل بستهٔ پشتیبان نیست: فهرست محتوا ندارد."));
            }

            var envelope = ReadJson<BackupKeyEnvelope>(zip, BackupArchiveLayout.KeysEntry);
            return Result.Success(new BackupArchiveReader(file, zip, manifest, envelope));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            zip?.Dispose();
            file?.Dispose();
            return Result.Failure<BackupArchiveReader>(new Error("backup.corrupt", "بستهٔ پشتیبان خوانده نشد: " + exception.Message));
        }
    }

    /// <summary>Opens the content key with <paramref name="passphrase"/>; an archive without encrypted entries needs none.</summary>
    public Result Unlock(string? passphrase)
    {
        if (!Manifest.IsEncrypted)
        {
            return Result.Success();
        }

        if (_envelope is null)
        {
            return Result.Failure(new Error("backup.corrupt", "کلید رمز بسته در آن یافت نشد."));
        }

        if (string.IsNullOrEmpty(passphrase))
        {
            return Result.Failure(new Error("backup.passphrase_required", "این بسته رمزگذاری شده است؛ رمز عبور آن را وارد کنید."));
        }

        var contentKey = _envelope.Open(passphrase);
        if (contentKey is null)
        {
            return Result.Failure(new Error("backup.passphrase_invalid", "رمز عبور بسته نادرست است."));
        }

        _key = new BackupCipherKey(contentKey);
        return Result.Success();
    }

    /// <summary>Checks that every listed entry is present and that its stored bytes match the recorded SHA-256.</summary>
    public async Task<Result> VerifyAsync(IBackupProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var index = 0;
        foreach (var entry in Manifest.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var zipEntry = _zip.GetEntry(entry.Path);
            if (zipEntry is null)
            {
                return Result.Failure(new Error("backup.entry_missing", $"فایل «{entry.Path}» در بسته نیست."));
            }

            await using (var hashing = new HashingStream(zipEntry.Open()))
            {
                await hashing.CopyToAsync(Stream.Null, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(hashing.Digest(), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return Result.Failure(new Error("backup.digest_mismatch", $"اثر انگشت فایل «{entry.Path}» با فهرست بسته یکی نیست."));
                }
            }

            progress.ReportItem(++index, Manifest.Entries.Count, entry.Path);
        }

        return Result.Success();
    }

    /// <summary>Decrypts every encrypted entry to its end, which proves the passphrase and each sealed chunk; needs <see cref="Unlock"/> first.</summary>
    public async Task<Result> VerifyContentAsync(IBackupProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var sealedEntries = Manifest.Entries.Where(entry => entry.Encrypted).ToList();
        for (var index = 0; index < sealedEntries.Count; index++)
        {
            var entry = sealedEntries[index];
            try
            {
                await using var stream = OpenEntry(entry.Path);
                await stream.CopyToAsync(Stream.Null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException)
            {
                return Result.Failure(new Error("backup.content_invalid", $"محتوای رمزشدهٔ «{entry.Path}» سالم نیست."));
            }

            progress.ReportItem(index + 1, sealedEntries.Count, entry.Path);
        }

        return Result.Success();
    }

    /// <summary>Opens an entry by its archive path, decrypting it when it is sealed.</summary>
    public Stream OpenEntry(string path)
    {
        var zipEntry = _zip.GetEntry(path) ?? throw new FileNotFoundException($"The archive has no entry '{path}'.", path);
        var listed = Manifest.Entries.FirstOrDefault(entry => string.Equals(entry.Path, path, StringComparison.Ordinal));
        if (listed is not { Encrypted: true })
        {
            return zipEntry.Open();
        }

        var key = _key ?? throw new InvalidOperationException("The archive is locked; unlock it with its passphrase first.");
        var decrypting = new BackupDecryptingStream(zipEntry.Open(), key, _envelope!.ChunkSize, leaveOpen: false);
        return new DeflateStream(decrypting, CompressionMode.Decompress, leaveOpen: false);
    }

    /// <summary>What a source reads back for the segment <paramref name="segmentId"/>.</summary>
    public IBackupReadContext CreateSegmentContext(string segmentId, IReadOnlyDictionary<string, string> options, IBackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);
        var segment = Manifest.Segment(segmentId);
        var prefix = segment.EntryPrefix.Replace('\\', '/').Trim('/');
        var entries = Manifest.Entries
            .Where(entry => string.Equals(entry.Segment, segment.Id, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(entry => prefix.Length == 0 ? entry.Path : entry.Path[(prefix.Length + 1)..], entry => entry.Path, StringComparer.Ordinal);
        return new SegmentReader(this, entries, segment.Metadata, options, progress);
    }

    public void Dispose()
    {
        _zip.Dispose();
        _file.Dispose();
    }

    private static T? ReadJson<T>(ZipArchive zip, string name) where T : class
    {
        var entry = zip.GetEntry(name);
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, BackupArchiveLayout.Json);
    }

    private sealed class SegmentReader(
        BackupArchiveReader archive,
        Dictionary<string, string> entries,
        IReadOnlyDictionary<string, string> metadata,
        IReadOnlyDictionary<string, string> options,
        IBackupProgress progress) : IBackupReadContext
    {
        public IReadOnlyDictionary<string, string?> Options { get; } =
            options.ToDictionary(pair => pair.Key, pair => (string?)pair.Value, StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, string?> Metadata { get; } =
            metadata.ToDictionary(pair => pair.Key, pair => (string?)pair.Value, StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<string> Entries { get; } = [.. entries.Keys];

        public IBackupProgress Progress => progress;

        public bool HasEntry(string entryName) => entries.ContainsKey(entryName);

        public Task<Stream> OpenReadAsync(string entryName, CancellationToken cancellationToken) =>
            entries.TryGetValue(entryName, out var path)
                ? Task.FromResult(archive.OpenEntry(path))
                : throw new FileNotFoundException($"The segment has no entry '{entryName}'.", entryName);
    }
}

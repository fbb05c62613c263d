/*
 * Builds a backup archive on disk in one pass. The file is created exclusively and a ZIP is
 * written into it; an optional passphrase yields a random 32-byte content key, which is wrapped
 * into an envelope. Callers open one segment at a time with BeginSegment, write entries through
 * the returned context, and close it with EndSegment. Each entry stream, when disposed, records
 * its path, plain length and digest for the manifest. CompleteAsync writes the key envelope (if
 * any) and the manifest as the last entries and closes the ZIP, while DisposeAsync deletes the
 * file of any writer that was never completed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// Writes a backup archive: a ZIP whose payload entries are grouped in segments, one per backup
/// source, with a manifest listing every entry's size and SHA-256. Entries of segments asked to be
/// encrypted are compressed, then sealed with a per-archive content key that the passphrase wraps
/// (PBKDF2-SHA512, AES-GCM); without a passphrase nothing is encrypted.
/// </summary>
/// <remarks>Segments are written one at a time; a writer disposed before <see cref="CompleteAsync"/> deletes its file.</remarks>
public sealed class BackupArchiveWriter : IAsyncDisposable
{
    private readonly string _path;
    private readonly BackupArchiveWriterOptions _options;
    private readonly FileStream _file;
    private readonly ZipArchive _zip;
    /// <summary>
    /// _key and _envelope are both set or both null, decided once by the passphrase: _key seals
    /// entries, and _envelope is what CompleteAsync stores so the content key can be recovered with
    /// the passphrase.
    /// </summary>
    private readonly BackupCipherKey? _key;
    private readonly BackupKeyEnvelope? _envelope;
    private readonly List<BackupSegmentInfo> _segments = [];
    private readonly List<BackupManifestEntry> _entries = [];
    /// <summary>
    /// The segment whose entries are being written; at most one exists, and EndSegment clears it so
    /// the next BeginSegment can succeed.
    /// </summary>
    private SegmentWriter? _current;
    /// <summary>
    /// _completed marks a finished archive that DisposeAsync must keep; _disposed makes disposal
    /// run once.
    /// </summary>
    private bool _completed;
    private bool _disposed;

    private BackupArchiveWriter(string path, BackupArchiveWriterOptions options)
    {
        _path = path;
        _options = options;
        if (!string.IsNullOrEmpty(options.Passphrase))
        {
            // A fresh random content key per archive, so archives sealed with the same passphrase
            // get independent content keys; only the envelope depends on the passphrase.
            var contentKey = RandomNumberGenerator.GetBytes(32);
            _key = new BackupCipherKey(contentKey);
            _envelope = BackupKeyEnvelope.Seal(contentKey, options.Passphrase, options.Pbkdf2Iterations, options.ChunkSize);
        }

        // CreateNew throws if the path already exists, so an existing file is never overwritten.
        // The key is made first, so a failure while sealing the envelope leaves no file behind.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, options.BufferSize, useAsync: true);
        // leaveOpen keeps the FileStream alive after the ZIP is disposed, so CompleteAsync can
        // still flush it and DisposeAsync disposes it on its own.
        _zip = new ZipArchive(_file, ZipArchiveMode.Create, leaveOpen: true);
    }

    /// <summary>Creates the archive file; fails when the volume has less free space than the options require.</summary>
    public static BackupArchiveWriter Create(string path, BackupArchiveWriterOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        // A minimum of zero or less skips the check. Otherwise the free space of the volume
        // holding the full path is compared: 5 GB free against a 10 GB minimum throws before any
        // file is created, and a path with no root is not checked.
        if (options.MinimumFreeDiskBytes > 0)
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (root is not null && new DriveInfo(root).AvailableFreeSpace < options.MinimumFreeDiskBytes)
            {
                throw new IOException("فضای خالی دیسک برای ساخت پشتیبان کافی نیست.");
            }
        }

        return new BackupArchiveWriter(path, options);
    }

    /// <summary>Opens the segment the next entries belong to.</summary>
    public IBackupWriteContext BeginSegment(BackupSegmentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(_disposed || _completed, this);
        if (_current is not null)
        {
            throw new InvalidOperationException("The previous segment is still open.");
        }

        // An entry is encrypted only when the request asks for it and a passphrase gave a key;
        // without a passphrase, Encrypt is ignored and the segment is written plain.
        _current = new SegmentWriter(this, request, request.Encrypt && _key is not null);
        return _current;
    }

    /// <summary>Closes the open segment and records it in the manifest.</summary>
    public BackupSegmentInfo EndSegment()
    {
        // EntryCount and ByteSize are read now, so every entry stream of the segment must be
        // disposed before this call for it to be counted in the returned info.
        var segment = _current ?? throw new InvalidOperationException("No segment is open.");
        _current = null;
        // ItemCount falls back to the number of entries when SetItemCount was never called: three
        // files added with no count set gives 3. Metadata is copied, so later SetMetadata calls do
        // not change this info.
        var info = new BackupSegmentInfo
        {
            Id = segment.Request.SourceId,
            Title = segment.Request.Title,
            EntryPrefix = segment.Request.EntryPrefix,
            Encrypted = segment.Encrypted,
            ItemCount = segment.ItemCount ?? segment.EntryCount,
            ByteSize = segment.ByteSize,
            Metadata = new Dictionary<string, string>(segment.Metadata, StringComparer.OrdinalIgnoreCase),
        };
        _segments.Add(info);
        return info;
    }

    /// <summary>Lists a segment held inside a nested payload, so the manifest names every domain.</summary>
    public void AddSegmentInfo(BackupSegmentInfo segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Only the segment list grows; no manifest entries, counts or sizes are added for it.
        _segments.Add(segment);
    }

    /// <summary>Writes the manifest and closes the archive.</summary>
    public async Task<BackupManifest> CompleteAsync(BackupManifestSeed seed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(seed);
        // The manifest is built from the entries recorded so far, so the entries of a segment
        // still open would be left out; hence the check.
        if (_current is not null)
        {
            throw new InvalidOperationException("A segment is still open.");
        }

        // IsEncrypted is derived from the entries, not from the passphrase: a passphrase used with
        // only plain segments gives false, even though the key envelope is still written.
        var manifest = new BackupManifest
        {
            Id = seed.Id,
            Kind = seed.Kind,
            CreatedAtUtc = seed.CreatedAtUtc,
            CreatedBy = seed.CreatedBy,
            Note = seed.Note,
            Product = seed.Product,
            Site = seed.Site,
            Segments = [.. _segments],
            Entries = [.. _entries],
            IsEncrypted = _entries.Any(entry => entry.Encrypted),
            NestedPayload = seed.NestedPayload,
            NestedPayloadEncrypted = seed.NestedPayloadEncrypted,
        };

        if (_envelope is not null)
        {
            // The envelope goes in before the manifest, and both are written as plain JSON entries
            // rather than through the encrypting stream.
            await WriteJsonAsync(BackupArchiveLayout.KeysEntry, _envelope, cancellationToken).ConfigureAwait(false);
        }

        await WriteJsonAsync(BackupArchiveLayout.ManifestEntry, manifest, cancellationToken).ConfigureAwait(false);
        // Marked complete before closing, so a later dispose keeps the file instead of deleting
        // it.
        _completed = true;
        // Disposing the ZIP writes its central directory into the file; the flush then pushes the
        // buffered bytes out before the manifest is returned.
        _zip.Dispose();
        await _file.FlushAsync(cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // An unfinished archive is closed only to release the file; the catch below swallows the
        // failures that a half-written entry causes.
        if (!_completed)
        {
            try
            {
                _zip.Dispose();
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // The archive is being thrown away; a half-written entry cannot be closed cleanly.
            }
        }

        await _file.DisposeAsync().ConfigureAwait(false);
        if (!_completed)
        {
            // The file is deleted only after its stream is disposed, so this writer's own open
            // handle does not block the delete.
            File.Delete(_path);
        }
    }

    private async Task WriteJsonAsync<T>(string name, T value, CancellationToken cancellationToken)
    {
        // Metadata entries use Optimal compression whatever the options say; the entry stream is
        // disposed when the method returns, which finishes the entry.
        var entry = _zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, BackupArchiveLayout.Json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens one payload entry: plain bytes go through compression and, when sealed, encryption, then the digest.</summary>
    private Stream OpenEntry(SegmentWriter segment, string entryName)
    {
        // The entry name is placed under the segment's prefix, and this full path is what the
        // manifest records.
        var path = BackupArchiveLayout.Combine(segment.Request.EntryPrefix, entryName);
        if (segment.Encrypted)
        {
            // Encrypted entries are deflated before sealing, so the ZIP entry itself stores them
            // uncompressed. Writes pass through EntryStream, DeflateStream, the encrypting stream,
            // the hashing stream and then the ZIP entry, so the digest is taken over the sealed
            // bytes.
            var zipEntry = _zip.CreateEntry(path, CompressionLevel.NoCompression);
            var hashing = new HashingStream(zipEntry.Open());
            var sealedStream = new BackupEncryptingStream(hashing, _key!, _options.ChunkSize, leaveOpen: false);
            var deflate = new DeflateStream(sealedStream, _options.Compression, leaveOpen: false);
            return new EntryStream(deflate, hashing, length => Record(segment, path, length, hashing, encrypted: true));
        }

        // Plain entries let the ZIP compress. The hashing stream sits above the ZIP entry stream,
        // so its digest covers the uncompressed bytes.
        var plainEntry = _zip.CreateEntry(path, _options.Compression);
        var plainHashing = new HashingStream(plainEntry.Open());
        return new EntryStream(plainHashing, plainHashing, length => Record(segment, path, length, plainHashing, encrypted: false));
    }

    private void Record(SegmentWriter segment, string path, long length, HashingStream hashing, bool encrypted)
    {
        // Length is the plain byte count from EntryStream, taken before compression or sealing:
        // two entries of 1,000 and 500 bytes give EntryCount 2 and ByteSize 1,500.
        _entries.Add(new BackupManifestEntry(path, segment.Request.SourceId, length, hashing.Digest(), encrypted));
        segment.EntryCount++;
        segment.ByteSize += length;
    }

    /// <summary>
    /// The context handed out for one segment collects entries, counts and metadata, which
    /// EndSegment turns into the segment info.
    /// </summary>
    private sealed class SegmentWriter(BackupArchiveWriter writer, BackupSegmentRequest request, bool encrypted) : IBackupWriteContext
    {
        public BackupSegmentRequest Request { get; } = request;

        public bool Encrypted { get; } = encrypted;

        public long EntryCount { get; set; }

        public long ByteSize { get; set; }

        public long? ItemCount { get; private set; }

        public Dictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Request options are copied into a case-insensitive dictionary, so two keys differing
        /// only in case, such as Mode and mode, make ToDictionary throw.
        /// </summary>
        public IReadOnlyDictionary<string, string?> Options { get; } =
            request.Options.ToDictionary(pair => pair.Key, pair => (string?)pair.Value, StringComparer.OrdinalIgnoreCase);

        public IBackupProgress Progress => Request.Progress;

        public async Task AddFileAsync(string entryName, string filePath, CancellationToken cancellationToken)
        {
            // The source file is opened before the entry, so a missing or locked file throws
            // before any ZIP entry is created. On the way out the target is disposed first, which
            // records the entry.
            await using var source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            await using var target = await OpenWriteAsync(entryName, cancellationToken).ConfigureAwait(false);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        public Task<Stream> OpenWriteAsync(string entryName, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(entryName);
            // Opening is synchronous; the completed task only fits the async interface.
            return Task.FromResult(writer.OpenEntry(this, entryName));
        }

        public void SetItemCount(long count) => ItemCount = count;

        public void SetMetadata(string key, string value) => Metadata[key] = value;
    }

    /// <summary>Counts the plain bytes written and reports the entry once it is closed.</summary>
    private sealed class EntryStream(Stream inner, HashingStream hashing, Action<long> completed) : Stream
    {
        /// <summary>
        /// Counts bytes as the caller hands them over, so Length and the recorded size are
        /// plaintext sizes.
        /// </summary>
        private long _length;
        private bool _closed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get => _length; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            _length += count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            _length += buffer.Length;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // _closed makes the close and the report happen once, even when both Dispose and
            // DisposeAsync run.
            if (disposing && !_closed)
            {
                _closed = true;
                // Inner is closed before the report, so deflate and encryption flush their last
                // bytes through the hashing stream before its digest is read.
                inner.Dispose();
                hashing.Dispose();
                completed(_length);
            }

            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            if (!_closed)
            {
                _closed = true;
                await inner.DisposeAsync().ConfigureAwait(false);
                await hashing.DisposeAsync().ConfigureAwait(false);
                completed(_length);
            }

            // base.DisposeAsync calls Dispose, which _closed turns into a no-op here.
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/*
 * Writes a one-segment backup archive to a temporary file, with or without a passphrase, and reads
 * it back with BackupArchiveReader. WriteAsync must begin a segment, stream one dump entry into
 * it, set segment metadata, end the segment and then complete the manifest, in that order.
 * ReadDumpAsync opens the same entry through a segment context. One test shows that encrypted
 * content opens only after Unlock; the other rewrites the entry inside the zip and expects
 * verification to fail.
 */
using System.IO.Compression;
using System.Text;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Infrastructure.Backups;

namespace Zenvavel.Tests.Platform;

public sealed class BackupArchiveTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own file name, and Dispose deletes the file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"zenvavel-archive-{Guid.NewGuid():N}.pbz");

    public void Dispose() => File.Delete(_path);

    private async Task WriteAsync(string? passphrase)
    {
        // A null passphrase writes a plain archive. A low PBKDF2 iteration count keeps key
        // derivation quick.
        await using var writer = BackupArchiveWriter.Create(_path, new BackupArchiveWriterOptions
        {
            Passphrase = passphrase!, Pbkdf2Iterations = 1000, ChunkSize = 4096, Compression = CompressionLevel.Fastest,
        });
        var context = writer.BeginSegment(new BackupSegmentRequest { SourceId = "database", Title = "DB", EntryPrefix = "payload/database" });
        await using (var stream = await context.OpenWriteAsync("database.pbd", CancellationToken.None))
        {
            // 10,000 x characters plus "end" make 10,003 UTF-8 bytes, the entry size that the
            // plain test expects.
            await stream.WriteAsync(Encoding.UTF8.GetBytes(new string('x', 10_000) + "end"));
        }

        context.SetMetadata("format", "Native");
        writer.EndSegment();
        await writer.CompleteAsync(new BackupManifestSeed
        {
            Id = Guid.NewGuid(), Kind = default, CreatedAtUtc = DateTime.UtcNow, Product = new BackupProductInfo { Code = "test" },
        }, CancellationToken.None);
    }

    private static async Task<string> ReadDumpAsync(BackupArchiveReader reader)
    {
        // The segment context is given no metadata and a progress sink that does nothing.
        var context = reader.CreateSegmentContext("database", new Dictionary<string, string>(), NullBackupProgress.Instance);
        using var text = new StreamReader(await context.OpenReadAsync("database.pbd", CancellationToken.None));
        return await text.ReadToEndAsync();
    }

    [Fact]
    public async Task Sealed_segment_reads_back_only_after_unlock_with_the_right_passphrase()
    {
        await WriteAsync("correct horse");
        using var reader = BackupArchiveReader.Open(_path).Value;

        Assert.True(reader.Manifest.IsEncrypted);
        Assert.Equal("Native", reader.Manifest.Segment("database").Meta("format"));
        // The archive verifies while it is still locked, but opening the entry throws until Unlock
        // succeeds.
        Assert.True((await reader.VerifyAsync(NullBackupProgress.Instance, CancellationToken.None)).IsSuccess);
        Assert.Throws<InvalidOperationException>(() => reader.OpenEntry("payload/database/database.pbd"));
        // A wrong passphrase fails without blocking the correct one afterwards.
        Assert.True(reader.Unlock("wrong").IsFailure);
        Assert.True(reader.Unlock("correct horse").IsSuccess);
        Assert.True((await reader.VerifyContentAsync(NullBackupProgress.Instance, CancellationToken.None)).IsSuccess);
        Assert.EndsWith("end", await ReadDumpAsync(reader));
    }

    [Fact]
    public async Task Plain_archive_needs_no_passphrase_and_a_changed_entry_fails_verification()
    {
        await WriteAsync(null);
        using (var reader = BackupArchiveReader.Open(_path).Value)
        {
            Assert.False(reader.Manifest.IsEncrypted);
            // The recorded size is the written length, 10,003 bytes.
            Assert.Equal(10_003, reader.Manifest.Entries.Single().Size);
            Assert.EndsWith("end", await ReadDumpAsync(reader));
        }

        // Update mode replaces the entry's bytes with "tampered", so they no longer match the
        // manifest.
        using (var zip = ZipFile.Open(_path, ZipArchiveMode.Update))
        {
            zip.GetEntry("payload/database/database.pbd")!.Delete();
            using var stream = zip.CreateEntry("payload/database/database.pbd").Open();
            stream.Write("tampered"u8);
        }

        using var tampered = BackupArchiveReader.Open(_path).Value;
        Assert.True((await tampered.VerifyAsync(NullBackupProgress.Instance, CancellationToken.None)).IsFailure);
        // GetTempFileName creates an empty file, which is not an archive; Open reports failure
        // instead of throwing.
        Assert.True(BackupArchiveReader.Open(Path.GetTempFileName()).IsFailure);
    }
}

using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Framework.Infrastructure.Backups.Storage;

namespace Zenvavel.Tests.Infrastructure;

public class BackupRulesTests
{
    [Fact]
    public void Encrypted_entries_refuse_tampering_and_truncation()
    {
        var key = new BackupCipherKey(RandomNumberGenerator.GetBytes(32));
        var plain = RandomNumberGenerator.GetBytes(10_000);
        var sealedBytes = Encrypt(key, plain);

        Assert.Equal(plain, Decrypt(key, sealedBytes));

        var tampered = (byte[])sealedBytes.Clone();
        tampered[100] ^= 1;
        Assert.Throws<CryptographicException>(() => Decrypt(key, tampered));

        // Cut just before the sealed terminator: a reader must not take it for a clean end.
        Assert.ThrowsAny<Exception>(() => Decrypt(key, sealedBytes[..^20]));
    }

    [Fact]
    public async Task The_dump_reader_reads_the_writers_directory_and_rows_and_refuses_a_foreign_file()
    {
        var table = new BackupTable("dbo", "Posts",
        [
            new BackupColumn("Id", "int", DumpValueType.Int32, false, false, true, false, false),
            new BackupColumn("Title", "nvarchar", DumpValueType.String, false, false, false, true, false),
            new BackupColumn("Total", "int", DumpValueType.Int32, true, false, false, true, false),
            new BackupColumn("Shape", "geography", DumpValueType.Unsupported, false, false, false, true, false),
        ], 2);
        using var stream = new MemoryStream();
        await using (new ZenvavelDumpWriter(stream, "shop", new Dictionary<string, string> { ["Platform"] = "2026_01" }, [table]))
        {
        }

        using (var rows = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            rows.Write((byte)1); rows.Write((byte)1); rows.Write(7); rows.Write((byte)1); rows.Write("سلام");
            rows.Write((byte)1); rows.Write((byte)1); rows.Write(8); rows.Write((byte)0);
            rows.Write((byte)0); rows.Write(2L);
        }

        stream.Position = 0;
        using var reader = ZenvavelDumpReader.Open(stream);
        Assert.Equal("2026_01", reader.Migrations["platform"]);
        Assert.Equal(["Id", "Title"], reader.Tables.Single().Columns.Select(column => column.Name));
        var data = reader.MoveNextTable()!;
        Assert.True(data.Read());
        Assert.Equal("سلام", data.GetString(1));
        Assert.True(data.Read());
        Assert.True(data.IsDBNull(1));
        Assert.False(data.Read());
        Assert.Equal(2, data.DeclaredRowCount);
        Assert.Null(reader.MoveNextTable());

        Assert.Throws<InvalidDataException>(() => ZenvavelDumpReader.Open(new MemoryStream("PK\u0003\u0004 not a dump"u8.ToArray())));
    }

    [Theory]
    [InlineData("/backups/site/a.pbz", "backups/site", true)]
    [InlineData("/backups/site/a.pbz", "\\backups\\site\\", true)]
    [InlineData("/a.pbz", "", true)]
    [InlineData("/backups/site/../etc/passwd", "backups/site", false)]
    [InlineData("/backups/site/sub/a.pbz", "backups/site", false)]
    [InlineData("/backups/other/a.pbz", "backups/site", false)]
    [InlineData("/backups/site/..", "backups/site", false)]
    [InlineData("/backups/site/a\\..\\b.pbz", "backups/site", false)]
    [InlineData("/backups/sitex/a.pbz", "backups/site", false)]
    public void Remote_references_must_name_a_file_directly_inside_the_folder(string reference, string folder, bool inside)
        => Assert.Equal(inside, RemoteBackupPath.IsInsideFolder(reference, folder));

    [Fact]
    public void A_restore_clears_the_tables_a_foreign_key_references_last()
    {
        BackupTable Table(string name) => new("dbo", name, [], 0);
        var (posts, comments, logs) = (Table("Posts"), Table("Comments"), Table("Logs"));
        var snapshot = new BackupSchemaSnapshot([posts, comments, logs], new HashSet<string> { "dbo.Posts" }, new Dictionary<string, string>(), []);

        Assert.Equal([comments, logs, posts], snapshot.OrderTables([posts, comments, logs], includeAllTables: false));
        Assert.Equal([comments, posts], snapshot.OrderTables([posts, comments], includeAllTables: false));
        Assert.False(snapshot.CanTruncate(posts));
    }

    [Fact]
    public void A_queued_folder_removed_during_the_scan_is_skipped_and_the_scan_goes_on()
    {
        var root = Directory.CreateTempSubdirectory("zenvavel-scan-").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");
        foreach (var folder in new[] { "one", "two" })
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, folder)).FullName, "b.txt"), "b");
        }

        var seen = new List<string>();
        foreach (var entry in BackupFileSetScanner.Enumerate(new BackupFileSetOptions { Root = root }))
        {
            seen.Add(entry.RelativePath);
            if (entry.RelativePath == "a.txt")
            {
                Directory.Delete(Path.Combine(root, "one"), recursive: true);
            }
        }

        Directory.Delete(root, recursive: true);
        Assert.Equal(["a.txt", "two/b.txt"], seen);
    }

    [Theory]
    [InlineData("host", "not a key", null)]
    [InlineData("host", EncryptedKey, "wrong")]
    [InlineData("host", EncryptedKey, null)]
    [InlineData("port", null, "secret")]
    public async Task Sftp_settings_that_cannot_make_a_client_give_a_failure_result(string given, string? privateKey, string? password)
    {
        var provider = new SftpBackupStorageProvider(NullLogger<SftpBackupStorageProvider>.Instance);
        var settings = new BackupStorageSettings(new Dictionary<string, string?>
        {
            [given] = "backup.example", ["username"] = "keeper", ["privateKey"] = privateKey, ["password"] = password, ["folder"] = "site",
        });

        var tested = await provider.TestAsync(settings, CancellationToken.None);
        Assert.Equal("backup.remote_failed", tested.Error.Code);
        Assert.Equal("backup.remote_failed", (await provider.OpenReadAsync(settings, "/site/a.pbz", CancellationToken.None)).Error.Code);
    }

    [Fact]
    public async Task An_ftp_destination_without_its_host_gives_a_failure_result_on_read()
    {
        var provider = new FtpBackupStorageProvider(NullLogger<FtpBackupStorageProvider>.Instance);
        var settings = new BackupStorageSettings(new Dictionary<string, string?> { ["username"] = "keeper", ["folder"] = "site" });
        Assert.Equal("backup.remote_failed", (await provider.OpenReadAsync(settings, "/site/a.pbz", CancellationToken.None)).Error.Code);
    }

    private const string EncryptedKey = """
        -----BEGIN EC PRIVATE KEY-----
        Proc-Type: 4,ENCRYPTED
        DEK-Info: AES-128-CBC,D3D8DB27D20F932D165ADC040895AABC

        TfTh009tnXIEfwqYfNcoqhbT/6SecJeHtxet+rRyl2mxhIdiiPqVxcfM8IRWxCkO
        QYhTeQQtNWLWmKRtTRlyCnkdZEAsuU/8+KuuYElUgSqCzEadmKCm9M/kq0urS5Ke
        I8Lgt6nOtb7GNHq5012syBy9IcdaZaWQPmgzH/cRQsg=
        -----END EC PRIVATE KEY-----
        """;

    private static byte[] Encrypt(BackupCipherKey key, byte[] plain)
    {
        using var output = new MemoryStream();
        using (var encrypting = new BackupEncryptingStream(output, key, 4096))
        {
            encrypting.Write(plain, 0, 5000);
            encrypting.Write(plain, 5000, plain.Length - 5000);
        }

        return output.ToArray();
    }

    private static byte[] Decrypt(BackupCipherKey key, byte[] sealedBytes)
    {
        using var decrypting = new BackupDecryptingStream(new MemoryStream(sealedBytes), key, 4096);
        using var plain = new MemoryStream();
        decrypting.CopyTo(plain);
        return plain.ToArray();
    }
}

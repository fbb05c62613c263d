/*
 * Stores backup archives on an FTP or FTPS server through FluentFTP's async client, as one of the
 * backup storage providers. Each public operation builds a client from the settings passed in,
 * connects, works against the configured folder and disposes the client. Reading is the exception:
 * it hands the connected client to the returned stream. Transport failures are logged and turned
 * into failure results carrying a user-facing message, and references to read or delete are first
 * checked to lie inside the configured folder.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Infrastructure.Backups.Storage;

/// <summary>
/// Backup archives on an FTP/FTPS server (FluentFTP). Each operation opens a short-lived
/// connection; references are absolute paths inside the configured folder.
/// </summary>
internal sealed class FtpBackupStorageProvider : IBackupStorageProvider
{
    /// <summary>
    /// The descriptor id; the storage registry indexes providers by it, case-insensitively.
    /// </summary>
    public const string ProviderId = "ftp";

    /// <summary>
    /// The same keys name the descriptor's form fields and are read back from the settings, so
    /// renaming one breaks both.
    /// </summary>
    private const string HostKey = "host";
    private const string PortKey = "port";
    private const string UserKey = "username";
    private const string PasswordKey = "password";
    private const string FolderKey = "folder";
    private const string EncryptionKey = "encryption";
    private const string TrustCertificateKey = "trustCertificate";

    private readonly ILogger<FtpBackupStorageProvider> _logger;

    public FtpBackupStorageProvider(ILogger<FtpBackupStorageProvider> logger)
    {
        _logger = logger;
        // Order 30 places this provider among the others when the registry sorts by descriptor
        // order. The defaults match what Create falls back to: port 21 and automatic encryption.
        Descriptor = new BackupStorageDescriptor
        {
            Id = ProviderId,
            Title = "FTP / FTPS",
            Description = "فضای پشتیبان روی هاست یا سرور FTP.",
            Icon = "bi-hdd-network",
            Order = 30,
            Fields =
            [
                new BackupStorageField { Key = HostKey, Label = "آدرس سرور", Required = true, Placeholder = "ftp.example.com" },
                new BackupStorageField { Key = PortKey, Label = "پورت", Type = BackupStorageFieldType.Number, DefaultValue = "21" },
                new BackupStorageField { Key = UserKey, Label = "نام کاربری", Required = true },
                new BackupStorageField { Key = PasswordKey, Label = "رمز عبور", Type = BackupStorageFieldType.Secret, Required = true },
                new BackupStorageField { Key = FolderKey, Label = "مسیر مقصد", Placeholder = "/backups/zenvavel", Help = "اگر وجود نداشته باشد ساخته می‌شود." },
                new BackupStorageField { Key = EncryptionKey, Label = "رمزنگاری اتصال", DefaultValue = "auto", Help = "auto (اگر سرور پشتیبانی کند)، explicit (اجباری FTPS) یا none." },
                new BackupStorageField { Key = TrustCertificateKey, Label = "پذیرش گواهی نامعتبر", Type = BackupStorageFieldType.Boolean, Help = "برای سرورهایی که گواهی self-signed دارند." },
            ],
        };
    }

    public BackupStorageDescriptor Descriptor { get; }

    public Task<Result> TestAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync(settings, async (client, folder) =>
        {
            // The folder is created recursively first, so a test against a new folder succeeds and
            // leaves that folder in place.
            await client.CreateDirectory(RemoteBackupPath.ToAbsolute(folder), true, cancellationToken).ConfigureAwait(false);
            // A random GUID in N form (32 hex digits) keeps the probe name from clashing with a
            // real file or with another test running at the same time.
            var probe = RemoteBackupPath.Combine(folder, $".zenvavel-write-test-{Guid.NewGuid():N}");
            using var content = new MemoryStream("zenvavel"u8.ToArray());
            var status = await client.UploadStream(content, probe, FtpRemoteExists.Overwrite, createRemoteDir: true, token: cancellationToken).ConfigureAwait(false);
            // A failed upload returns early, so there is no probe to delete. A delete that throws
            // a transport error still fails the test through RunAsync.
            if (status != FtpStatus.Success)
                return Result.Failure(new Error("backup.remote_failed", "نوشتن آزمایشی روی سرور FTP انجام نشد."));

            await client.DeleteFile(probe, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    public Task<Result<string>> UploadAsync(
        BackupStorageSettings settings, string fileName, Stream content, long length,
        IBackupProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(progress);
        return RunAsync<string>(settings, async (client, folder) =>
        {
            // The remote path is the folder joined with the file name, and it is returned as the
            // reference.
            var remote = RemoteBackupPath.Combine(folder, fileName);
            // Progress reports bytes sent against the length the caller passes, not against the
            // stream's own length.
            var report = new Progress<FtpProgress>(step => progress.ReportItem(step.TransferredBytes, length, "ارسال به FTP"));
            // An existing file of the same name is overwritten and missing folders are created;
            // content is not disposed here and stays with the caller.
            var status = await client.UploadStream(content, remote, FtpRemoteExists.Overwrite, createRemoteDir: true, progress: report, token: cancellationToken).ConfigureAwait(false);
            return status == FtpStatus.Success
                ? Result.Success(remote)
                : Result.Failure<string>(new Error("backup.remote_failed", "ارسال فایل به سرور FTP کامل نشد."));
        });
    }

    public async Task<Result<Stream>> OpenReadAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The reference is checked before any connection is made, so a path outside the configured
        // folder costs no network round trip.
        if (!RemoteBackupPath.IsInsideFolder(reference, settings.Text(FolderKey)))
            return Result.Failure<Stream>(BadReference());

        // On success the client belongs to the returned stream; every failure path disposes it.
        AsyncFtpClient? client = null;
        try
        {
            client = Create(settings);
            // Unlike RunAsync, connecting here honours the cancellation token.
            await client.Connect(cancellationToken).ConfigureAwait(false);
            var inner = await client.OpenRead(reference, FtpDataType.Binary, token: cancellationToken).ConfigureAwait(false);
            return Result.Success<Stream>(new OwningStream(inner, client));
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            // The client stays null when Create itself throws, so only a client that was created
            // is disposed.
            if (client is not null)
                await client.DisposeAsync().ConfigureAwait(false);
            _logger.LogError(ex, "Reading {Reference} over FTP failed.", reference);
            return Result.Failure<Stream>(new Error("backup.remote_failed", Describe(ex)));
        }
    }

    public Task<Result<IReadOnlyList<StoredBackupFile>>> ListAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync<IReadOnlyList<StoredBackupFile>>(settings, async (client, folder) =>
        {
            // A folder that does not exist yet means there are no backups, so the result is an
            // empty success rather than an error.
            var remote = RemoteBackupPath.ToAbsolute(folder);
            if (!await client.DirectoryExists(remote, cancellationToken).ConfigureAwait(false))
                return Result.Success<IReadOnlyList<StoredBackupFile>>(Array.Empty<StoredBackupFile>());

            var listing = await client.GetListing(remote, cancellationToken).ConfigureAwait(false);
            // Only files ending in .pbz, in any letter case, are listed, newest first. The
            // modification time is tagged UTC as it is, without conversion.
            IReadOnlyList<StoredBackupFile> items = listing
                .Where(item => item.Type == FtpObjectType.File && item.Name.EndsWith(".pbz", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Modified)
                .Select(item => new StoredBackupFile(RemoteBackupPath.Combine(folder, item.Name), item.Name, item.Size, DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc)))
                .ToArray();
            return Result.Success(items);
        });
    }

    public Task<Result> DeleteAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!RemoteBackupPath.IsInsideFolder(reference, settings.Text(FolderKey)))
            return Task.FromResult(Result.Failure(BadReference()));

        // The folder argument is unused because the reference was already checked against it.
        return RunAsync(settings, async (client, _) =>
        {
            // A missing file counts as deleted, so deleting the same reference twice succeeds both
            // times.
            if (await client.FileExists(reference, cancellationToken).ConfigureAwait(false))
                await client.DeleteFile(reference, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    private static Error BadReference() => new("backup.bad_reference", "مسیر فایل روی مقصد معتبر نیست.");

    private static AsyncFtpClient Create(BackupStorageSettings settings)
    {
        // The encryption setting is matched exactly as Text returns it: only explicit and none are
        // recognised, so an empty value, EXPLICIT or anything else gives Auto. Timeouts are in
        // milliseconds (20 s to connect, 2 min per read), and passive mode is forced.
        var config = new FtpConfig
        {
            EncryptionMode = settings.Text(EncryptionKey) switch
            {
                "explicit" => FtpEncryptionMode.Explicit,
                "none" => FtpEncryptionMode.None,
                _ => FtpEncryptionMode.Auto,
            },
            ValidateAnyCertificate = settings.Flag(TrustCertificateKey, false),
            DataConnectionType = FtpDataConnectionType.PASV,
            ConnectTimeout = 20_000,
            ReadTimeout = 120_000,
            RetryAttempts = 2,
        };

        // Host and user are required; a missing password becomes an empty string and a missing
        // port becomes 21.
        return new AsyncFtpClient(settings.Require(HostKey), settings.Require(UserKey), settings.Text(PasswordKey) ?? string.Empty,
            settings.Number(PortKey, 21), config);
    }

    /// <summary>
    /// The client is created inside the try, so exceptions from reading the settings reach the same
    /// filter. await using closes the connection before the catch runs or the result returns.
    /// Connect takes no token here, so cancellation applies only inside the operation.
    /// </summary>
    private async Task<Result<T>> RunAsync<T>(BackupStorageSettings settings, Func<AsyncFtpClient, string?, Task<Result<T>>> operation)
    {
        try
        {
            await using var client = Create(settings);
            await client.Connect().ConfigureAwait(false);
            return await operation(client, settings.Text(FolderKey)).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            _logger.LogError(ex, "An FTP backup operation failed.");
            return Result.Failure<T>(new Error("backup.remote_failed", Describe(ex)));
        }
    }

    /// <summary>
    /// Same flow as the generic overload, for operations that return no value.
    /// </summary>
    private async Task<Result> RunAsync(BackupStorageSettings settings, Func<AsyncFtpClient, string?, Task<Result>> operation)
    {
        try
        {
            await using var client = Create(settings);
            await client.Connect().ConfigureAwait(false);
            return await operation(client, settings.Text(FolderKey)).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            _logger.LogError(ex, "An FTP backup operation failed.");
            return Result.Failure(new Error("backup.remote_failed", Describe(ex)));
        }
    }

    /// <summary>Only transport failures (and missing settings) become results; other exceptions are faults and surface.</summary>
    private static bool IsTransport(Exception ex)
        => ex is FtpException or IOException or TimeoutException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException or InvalidOperationException;

    /// <summary>
    /// Arms are tried in order, so FluentFTP's authentication failure is matched before the general
    /// FTP text. InvalidOperationException messages are shown as they are.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        FtpAuthenticationException => "ورود به سرور FTP پذیرفته نشد. نام کاربری و رمز را بررسی کنید.",
        System.Net.Sockets.SocketException or TimeoutException => "اتصال به سرور FTP برقرار نشد. آدرس، پورت و دسترسی شبکه را بررسی کنید.",
        System.Security.Authentication.AuthenticationException => "اتصال امن (FTPS) برقرار نشد. گواهی سرور را بررسی کنید.",
        InvalidOperationException => ex.Message,
        _ => "خطای FTP: " + ex.Message,
    };
}

/*
 * Stores backups on an SFTP server through SSH.NET. Each public operation builds a new SftpClient
 * from the settings, connects it and runs one synchronous operation on a thread-pool task;
 * RunAsync disposes that client afterwards. TestAsync and UploadAsync first create the target
 * folder path one segment at a time. OpenReadAsync and DeleteAsync reject any reference that
 * RemoteBackupPath.IsInsideFolder does not accept for the configured folder. Exceptions accepted
 * by IsTransport become a backup.remote_failed Result with a message chosen by Describe, and all
 * other exceptions escape to the caller.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Zenvavel.Framework.Infrastructure.Backups.Storage;

/// <summary>
/// یک فضای ذخیره‌سازی روی سرور SFTP (SSH) — برای حالتی که بکاپ روی سرور اختصاصی یا VPS دیگری
/// نگهداری می‌شود.
/// </summary>
internal sealed class SftpBackupStorageProvider : IBackupStorageProvider
{
    /// <summary>
    /// The descriptor uses this value as its Id.
    /// </summary>
    public const string ProviderId = "sftp";

    /// <summary>
    /// Each key is both a descriptor field key and the lookup key given to settings.Require, Text
    /// or Number, so renaming one changes which stored value is read.
    /// </summary>
    private const string HostKey = "host";
    private const string PortKey = "port";
    private const string UserKey = "username";
    private const string PasswordKey = "password";
    private const string PrivateKeyKey = "privateKey";
    private const string FolderKey = "folder";

    private readonly ILogger<SftpBackupStorageProvider> _logger;

    public SftpBackupStorageProvider(ILogger<SftpBackupStorageProvider> logger)
    {
        _logger = logger;
        // The descriptor only describes the form. Create applies its own port default of 22
        // through settings.Number and does not read DefaultValue from here.
        Descriptor = new BackupStorageDescriptor
        {
            Id = ProviderId,
            Title = "SFTP (SSH)",
            Description = "فضای پشتیبان روی سرور اختصاصی یا VPS از طریق SSH.",
            Icon = "bi-terminal",
            Order = 20,
            Fields = new[]
            {
                new BackupStorageField { Key = HostKey, Label = "آدرس سرور", Required = true, Placeholder = "backup.example.com" },
                new BackupStorageField { Key = PortKey, Label = "پورت", Type = BackupStorageFieldType.Number, DefaultValue = "22" },
                new BackupStorageField { Key = UserKey, Label = "نام کاربری", Required = true },
                new BackupStorageField { Key = PasswordKey, Label = "رمز عبور", Type = BackupStorageFieldType.Secret, Help = "اگر کلید خصوصی وارد کنید، این فیلد به‌عنوان رمز کلید استفاده می‌شود." },
                new BackupStorageField { Key = PrivateKeyKey, Label = "کلید خصوصی (OpenSSH/PEM)", Type = BackupStorageFieldType.TextArea, Help = "اگر پر شود، به‌جای رمز عبور برای احراز هویت استفاده می‌شود." },
                new BackupStorageField { Key = FolderKey, Label = "مسیر مقصد", Placeholder = "/home/backup/zenvavel", Help = "اگر وجود نداشته باشد ساخته می‌شود." }
            }
        };
    }

    public BackupStorageDescriptor Descriptor { get; }

    public Task<Result> TestAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync(settings, (client, folder) =>
        {
            EnsureDirectory(client, folder);
            // Formatting the Guid with N gives each probe a unique name, so concurrent tests do
            // not overwrite each other's file. Deleting it right after the upload means a
            // successful test leaves nothing on the server.
            var probe = RemoteBackupPath.Combine(folder, $".zenvavel-write-test-{Guid.NewGuid():N}");
            using (var content = new MemoryStream("zenvavel"u8.ToArray()))
                client.UploadFile(content, probe, true);
            client.DeleteFile(probe);
            return Result.Success();
        }, cancellationToken);
    }

    public Task<Result<string>> UploadAsync(
        BackupStorageSettings settings, string fileName, Stream content, long length,
        IBackupProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(progress);
        // The caller keeps ownership of content, which is not disposed here. The returned remote
        // path is the reference that OpenReadAsync and DeleteAsync later receive.
        return RunAsync<string>(settings, (client, folder) =>
        {
            EnsureDirectory(client, folder);
            var remote = RemoteBackupPath.Combine(folder, fileName);
            // Overwrite is true, so an existing file with the same name is replaced. The
            // callback's uploaded byte count is cast to long and reported against the
            // caller-supplied length.
            client.UploadFile(content, remote, true, uploaded => progress.ReportItem((long)uploaded, length, "ارسال به SFTP"));
            return Result.Success(remote);
        }, cancellationToken);
    }

    public Task<Result<Stream>> OpenReadAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The reference is checked before any connection is made, so a path outside the configured
        // folder fails with backup.bad_reference without touching the network.
        if (!RemoteBackupPath.IsInsideFolder(reference, settings.Text(FolderKey)))
            return Task.FromResult(Result.Failure<Stream>(new Error("backup.bad_reference", "مسیر فایل روی مقصد معتبر نیست.")));

        // Unlike RunAsync, this path does not dispose the client on success. The caller must
        // dispose the returned stream to end the SSH session.
        return Task.Run<Result<Stream>>(() =>
        {
            SftpClient? client = null;
            try
            {
                client = Create(settings);
                client.Connect();
                // کلاینتی که استریم در آن باز می‌شود تا خواندن کامل فایل نگه‌ داشته می‌شود و با بسته شدن استریم
                // بسته می‌گردد.
                return Result.Success<Stream>(new OwningStream(client.OpenRead(reference), client));
            }
            catch (Exception ex) when (IsTransport(ex))
            {
                // No stream took ownership on this path, so the client, which may already be
                // connected, is disposed here.
                client?.Dispose();
                _logger.LogError(ex, "Reading {Reference} over SFTP failed.", reference);
                return Result.Failure<Stream>(new Error("backup.remote_failed", Describe(ex)));
            }
        }, cancellationToken);
    }

    public Task<Result<IReadOnlyList<StoredBackupFile>>> ListAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync<IReadOnlyList<StoredBackupFile>>(settings, (client, folder) =>
        {
            // A missing folder counts as having no backups rather than as an error, so listing
            // before the first upload returns an empty list.
            var remote = RemoteBackupPath.ToAbsolute(folder);
            if (!client.Exists(remote))
                return Result.Success<IReadOnlyList<StoredBackupFile>>(Array.Empty<StoredBackupFile>());

            var items = new List<StoredBackupFile>();
            // Only regular files whose names end in .pbz (case-insensitive) are kept, newest first
            // by LastWriteTimeUtc. Each reference is built with Combine(folder, name), the same
            // way UploadAsync builds its return value.
            items.AddRange(client.ListDirectory(remote)
                .Where(item => item.IsRegularFile && item.Name.EndsWith(".pbz", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.LastWriteTimeUtc)
                .Select(item => new StoredBackupFile(RemoteBackupPath.Combine(folder, item.Name), item.Name, item.Length, item.LastWriteTimeUtc)));
            return Result.Success<IReadOnlyList<StoredBackupFile>>(items);
        }, cancellationToken);
    }

    public Task<Result> DeleteAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!RemoteBackupPath.IsInsideFolder(reference, settings.Text(FolderKey)))
            return Task.FromResult(Result.Failure(new Error("backup.bad_reference", "مسیر فایل روی مقصد معتبر نیست.")));

        return RunAsync(settings, (client, _) =>
        {
            // A file that is already gone still yields success, so repeating a delete is harmless.
            if (client.Exists(reference))
                client.DeleteFile(reference);
            return Result.Success();
        }, cancellationToken);
    }

    /// <summary>
    /// A non-blank privateKey takes precedence. In that case the password field becomes the key's
    /// passphrase, or is left out when blank, and password authentication is not used. Otherwise a
    /// null password becomes an empty string. Create runs inside the callers' try blocks, so
    /// exceptions from settings lookups or key parsing reach IsTransport.
    /// </summary>
    private static SftpClient Create(BackupStorageSettings settings)
    {
        var host = settings.Require(HostKey);
        var port = settings.Number(PortKey, 22);
        var user = settings.Require(UserKey);
        var password = settings.Text(PasswordKey);
        var key = settings.Text(PrivateKeyKey);

        AuthenticationMethod method;
        if (!string.IsNullOrWhiteSpace(key))
        {
            // The key text is turned into UTF-8 bytes. The stream is disposed at the end of this
            // block, after PrivateKeyFile has been built from it.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(key));
            var privateKey = string.IsNullOrWhiteSpace(password) ? new PrivateKeyFile(stream) : new PrivateKeyFile(stream, password);
            method = new PrivateKeyAuthenticationMethod(user, privateKey);
        }
        else
        {
            method = new PasswordAuthenticationMethod(user, password ?? string.Empty);
        }

        // OperationTimeout bounds how long each individual SFTP request may wait, which gives
        // large transfers ten minutes per request.
        return new SftpClient(new Renci.SshNet.ConnectionInfo(host, port, user, method)) { OperationTimeout = TimeSpan.FromMinutes(10) };
    }

    private static void EnsureDirectory(SftpClient client, string folder)
    {
        // An empty normalized folder means the root of the session, so there is nothing to create.
        var normalized = RemoteBackupPath.NormalizeFolder(folder);
        if (normalized.Length == 0)
            return;
        // ساخت تدریجی مسیر — CreateDirectory روی سرورهای قدیمی دایرکتوری‌های میانی را خودکار نمی‌سازد.
        var accumulated = string.Empty;
        foreach (var part in normalized.Split('/'))
        {
            // A slash is always prepended, so the path is built as absolute. For a normalized
            // value of home/backup, the loop checks /home and then /home/backup and creates each
            // one that is missing.
            accumulated = accumulated + "/" + part;
            if (!client.Exists(accumulated))
                client.CreateDirectory(accumulated);
        }
    }

    /// <summary>یک کلاینت SFTP می‌سازد، وصل می‌شود و عملیات را اجرا می‌کند — همیشه ورودی/خروجی همگام را در پس‌زمینه انجام می‌دهد.</summary>
    private Task<Result<T>> RunAsync<T>(BackupStorageSettings settings, Func<SftpClient, string, Result<T>> operation, CancellationToken cancellationToken)
        => Task.Run<Result<T>>(() =>
        {
            try
            {
                // Every call gets its own client, so no connection is shared between operations.
                // The using statement disposes the client on both success and a caught failure.
                using var client = Create(settings);
                client.Connect();
                // The folder goes to the operation exactly as stored in settings. Each operation
                // then passes it through RemoteBackupPath itself.
                return operation(client, settings.Text(FolderKey));
            }
            catch (Exception ex) when (IsTransport(ex))
            {
                // Exceptions that IsTransport rejects skip this handler and fault the returned
                // task instead.
                _logger.LogError(ex, "An SFTP backup operation failed.");
                return Result.Failure<T>(new Error("backup.remote_failed", Describe(ex)));
            }
        }, cancellationToken);

    /// <summary>
    /// This follows the same flow as the generic overload, for operations that return a plain
    /// Result without a value.
    /// </summary>
    private Task<Result> RunAsync(BackupStorageSettings settings, Func<SftpClient, string, Result> operation, CancellationToken cancellationToken)
        => Task.Run<Result>(() =>
        {
            try
            {
                using var client = Create(settings);
                client.Connect();
                return operation(client, settings.Text(FolderKey));
            }
            catch (Exception ex) when (IsTransport(ex))
            {
                _logger.LogError(ex, "An SFTP backup operation failed.");
                return Result.Failure(new Error("backup.remote_failed", Describe(ex)));
            }
        }, cancellationToken);

    /// <summary>فقط خطاهای انتقال و تنظیمات مقصد (فیلد ناقص، کلید یا رمز کلید نادرست) پوشش داده می‌شوند؛ خطاهای کد باگ‌اند و باید بالا بیایند.</summary>
    private static bool IsTransport(Exception ex)
        => ex is SshException or IOException or System.Net.Sockets.SocketException
            or InvalidOperationException or ArgumentException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException;

    /// <summary>
    /// Switch arms are tested in order, so an exception that fits several arms gets the first
    /// matching message. Anything unmatched falls back to the raw exception message behind a fixed
    /// prefix.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        SshAuthenticationException => "احراز هویت SSH پذیرفته نشد. نام کاربری، رمز یا کلید خصوصی را بررسی کنید.",
        SshConnectionException or System.Net.Sockets.SocketException => "اتصال به سرور SFTP برقرار نشد. آدرس، پورت و دسترسی شبکه را بررسی کنید.",
        SftpPermissionDeniedException => "دسترسی نوشتن در مسیر مقصد وجود ندارد.",
        SftpPathNotFoundException => "مسیر مقصد روی سرور پیدا نشد.",
        ArgumentException or System.Security.Cryptography.CryptographicException => "کلید خصوصی خوانده نشد؛ قالب یا رمز آن را بررسی کنید.",
        _ => "خطای SFTP: " + ex.Message
    };
}

/*
 * Stores, reads, checks and deletes files on an FTP or FTPS server for the framework's storage
 * abstraction. Each public operation validates the settings and key, then builds a fresh
 * AsyncFtpClient from the settings, connects, does its work and disposes the client. The two
 * RunAsync overloads centralise that lifecycle and turn network-level exceptions into Transport
 * errors. OpenReadAsync manages the client itself, because the returned stream must keep the
 * connection alive after the method returns. Relative keys are mapped under the configured folder
 * by TryResolveRemotePath.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Infrastructure.Backups.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// فضای ذخیره‌سازی روی هاست یا سرور FTP.
/// </summary>
/// <remarks>
/// گزینهٔ رایج در هاست‌های اشتراکی ایرانی که اجازهٔ فضای کلان ندارند و FTP/FTPS را
/// دارند؛ مخصوص فایل‌های حجیم بدون فشار روی دیسک هاست.
///
/// هر عمل یک اتصال کوتاه‌عمر باز می‌کند و وصل می‌شود. نوشتن روی همین مسیر مورد آزمون
/// قرار می‌گیرد (فایل موقت ساخته و پاک می‌شود)، وگرنه پشتیبان‌گیری تمام روز را خطا
/// می‌گیرد و هیچ‌کس نمی‌فهمد چرا.
///
/// ملاحظهٔ صادقانه: FTP رمز عبور و فایل را به‌صورت متن پاک روی شبکه عبور می‌دهد مگر
/// FTPS فعال باشد. نسخهٔ عمومی تلاش می‌کند با FTPS وصل شود و اگر سرور نداشت، خودش را
/// در حالت رمزنگاری اجباری قرار نمی‌دهد (تعریف «بدون رمزنگاری» یعنی انتخاب مدیر).
/// </remarks>
internal sealed class FtpFileStorageProvider(ILogger<FtpFileStorageProvider> logger) : IStorageProvider
{
    /// <summary>
    /// Identifier that the Descriptor exposes, so settings saved for this provider can be matched
    /// back to it.
    /// </summary>
    public const string ProviderId = "ftp";
    private readonly ILogger<FtpFileStorageProvider> _logger = logger;

    /// <summary>
    /// Setting keys used both by the Descriptor's form fields and by the lookups in Connect and
    /// TryResolveRemotePath; renaming one breaks the lookup of values already saved under the old
    /// key.
    /// </summary>
    private const string HostKey = "host";
    private const string PortKey = "port";
    private const string UserKey = "username";
    private const string PasswordKey = "password";
    private const string FolderKey = "folder";
    private const string EncryptionKey = "encryption";
    private const string TrustCertificateKey = "trustCertificate";

    /// <summary>
    /// Describes the configuration form; SupportsDirectDownload is false, which is why
    /// GetDownloadTicketAsync only ever answers with the stream signal.
    /// </summary>
    public StorageProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        Title = "FTP / FTPS",
        Description =
            "فضای ذخیره‌سازی روی هاست یا سرور FTP. مناسب فایل‌های حجیم روی هاست اشتراکی.",
        Icon = "bi-hdd-network",
        Order = 30,
        SupportsDirectDownload = false,
        Fields =
        [
            new() { Key = HostKey, Label = "آدرس سرور", Required = true, Placeholder = "ftp.example.com" },
            new() { Key = PortKey, Label = "پورت", Type = StorageFieldType.Number, DefaultValue = "21" },
            new() { Key = UserKey, Label = "نام کاربری", Required = true },
            new() { Key = PasswordKey, Label = "رمز عبور", Type = StorageFieldType.Password, Required = true },
            new()
            {
                Key = FolderKey,
                Label = "پوشهٔ مقصد",
                Placeholder = "uploads",
                Help = "نسبت به ریشهٔ حساب FTP. اگر وجود نداشته باشد ساخته می‌شود.",
            },
            new()
            {
                Key = EncryptionKey,
                Label = "رمزنگاری اتصال",
                Type = StorageFieldType.Choice,
                DefaultValue = "auto",
                Choices = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["auto"] = "خودکار (اگر سرور پشتیبانی کند)",
                    ["explicit"] = "اجباری (FTPS)",
                    ["none"] = "بدون رمزنگاری",
                },
            },
            new()
            {
                Key = TrustCertificateKey,
                Label = "پذیرش گواهی نامعتبر",
                Type = StorageFieldType.Bool,
                Help = "برای هاست‌هایی که گواهی self-signed دارند.",
            },
        ],
    };

    /// <summary>
    /// Checks that the configured folder is usable by creating it if absent, then writing and
    /// deleting a throwaway file, so a permissions problem shows up here rather than during a later
    /// save.
    /// </summary>
    public async Task<Result> TestAsync(StorageProviderSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (Missing(settings) is { } problem)
        {
            return Result.Failure(problem);
        }

        // The lambda returns Task<Result>, so the non-generic RunAsync overload runs it, with
        // connection handling and the Missing check.
        return await RunAsync(settings, async (client, folder) =>
        {
            var directory = RemoteBackupPath.ToAbsolute(folder);

            if (!await client.DirectoryExists(directory, cancellationToken).ConfigureAwait(false))
            {
                await client.CreateDirectory(directory, cancellationToken).ConfigureAwait(false);
            }

            // The "N" Guid format gives 32 hex digits without dashes, so two tests running at once
            // never write to the same probe name.
            var probe = RemoteBackupPath.Combine(folder, $".zenvavel-write-test-{Guid.NewGuid():N}");
            using var content = new MemoryStream("zenvavel"u8.ToArray());

            // Uploads the eight UTF-8 bytes of the literal; if the upload or the DeleteFile below
            // throws a transport error, RunAsync returns a Transport failure instead of Success.
            await client.UploadStream(
                content,
                probe,
                FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                progress: null,
                token: cancellationToken).ConfigureAwait(false);

            await client.DeleteFile(probe, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads the stream to the resolved path and, on success, returns the caller's relative key,
    /// not the full remote path, so stored references stay valid if the folder setting changes.
    /// </summary>
    public async Task<Result<string>> SaveAsync(
        StorageProviderSettings settings,
        string key,
        Stream content,
        string? contentType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);

        // An invalid key fails before any connection is opened; missing host or user is checked
        // later inside RunAsync.
        if (!TryResolveRemotePath(settings, key, out var remotePath))
        {
            return Result.Failure<string>(StorageErrors.InvalidKey);
        }

        return await RunAsync<string>(settings, async (client, _) =>
        {
            var status = await client.UploadStream(
                content,
                remotePath,
                FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                progress: null,
                token: cancellationToken).ConfigureAwait(false);

            // Any status other than FtpStatus.Success, even without an exception, is reported as
            // an incomplete upload.
            return status == FtpStatus.Success
                ? Result.Success(key)
                : Result.Failure<string>(StorageErrors.Transport("آپلود روی سرور FTP کامل نشد."));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Does not go through RunAsync, because RunAsync disposes the client when it returns while
    /// this stream must keep reading over the same connection.
    /// </summary>
    public async Task<Result<Stream>> OpenReadAsync(
        StorageProviderSettings settings,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (Missing(settings) is { } problem)
        {
            return Result.Failure<Stream>(problem);
        }

        if (!TryResolveRemotePath(settings, key, out var remotePath))
        {
            return Result.Failure<Stream>(StorageErrors.InvalidKey);
        }

        // From here on each exit path must either dispose the client or hand it to the returned
        // stream.
        var client = Connect(settings);

        try
        {
            await client.Connect(cancellationToken).ConfigureAwait(false);

            // Reports a missing file as NotFound instead of letting OpenRead fail with a transport
            // error.
            if (!await client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                await client.DisposeAsync().ConfigureAwait(false);
                return Result.Failure<Stream>(StorageErrors.NotFound);
            }

            var inner = await client
                .OpenRead(remotePath, FtpDataType.Binary, token: cancellationToken)
                .ConfigureAwait(false);

            // On success the client is not disposed here; it is passed to OwningStream together
            // with the inner stream.
            return Result.Success<Stream>(new OwningStream(inner, client));
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            // Dispose first, then log and convert the error to a Transport failure, so a failed
            // open leaves no connection behind.
            await client.DisposeAsync().ConfigureAwait(false);
            _logger.LogError(ex, "Opening an FTP file for reading failed.");
            return Result.Failure<Stream>(StorageErrors.Transport(Describe(ex)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a transport error under IsTransport, so it reaches this handler,
            // which disposes the client and rethrows to the caller.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Asks only FileExists, so a directory at the resolved path counts as not existing.
    /// </summary>
    public async Task<Result<bool>> ExistsAsync(
        StorageProviderSettings settings,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!TryResolveRemotePath(settings, key, out var remotePath))
        {
            return Result.Failure<bool>(StorageErrors.InvalidKey);
        }

        return await RunAsync<bool>(settings, async (client, _) =>
        {
            var exists = await client.FileExists(remotePath, cancellationToken).ConfigureAwait(false);
            return Result.Success(exists);
        }).ConfigureAwait(false);
    }

    public async Task<Result> DeleteAsync(
        StorageProviderSettings settings,
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!TryResolveRemotePath(settings, key, out var remotePath))
        {
            return Result.Failure(StorageErrors.InvalidKey);
        }

        return await RunAsync(settings, async (client, _) =>
        {
            // حذف فایلی که نیست، فراخوان سامانه را با استثنا (و بعضاً با «فایل پیدا نشد» از سرور)
            // روبه‌رو می‌کند و رد کاربر را شکست می‌داند. چک پیشین معنای «حذف» را نگه می‌دارد.
            if (await client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                await client.DeleteFile(remotePath, cancellationToken).ConfigureAwait(false);
            }

            return Result.Success();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the same result for any key, file name or lifetime, without connecting.
    /// </summary>
    public Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(
        StorageProviderSettings settings,
        string key,
        string? downloadFileName,
        TimeSpan lifetime,
        CancellationToken cancellationToken = default)
    {
        // FTP از مسیر direct پشتیبانی نمی‌کند (SupportsDirectDownload = false)؛ سامانه همیشه
        // جریان را از OpenReadAsync می‌گیرد. سیگنال Stream فقط برای حالت غیرمنتظره است.
        return Task.FromResult(Result.Success<FileDownloadTicket>(FileDownloadTicket.Stream));
    }

    // ------------------------------------------------------------------ internals

    private static bool TryResolveRemotePath(StorageProviderSettings settings, string key, out string remotePath)
    {
        // Assigned up front because an out parameter must be set on every return path, including
        // the rejections.
        remotePath = string.Empty;

        // کلیدها نسبی و نرمال‌شده می‌آیند؛ این چک دفاع عمق است تا روی هاست مشترک،
        // دستکاری کلید به فراتر از پوشهٔ همین فضای ذخیره‌سازی راه نبرد.
        if (string.IsNullOrWhiteSpace(key)
            || key.Contains("..", StringComparison.Ordinal)
            || key.StartsWith('/')
            || key.StartsWith('\\'))
        {
            return false;
        }

        // Backslashes become slashes, and empty and whitespace-only segments are dropped; for
        // example, " a \\ b // c.zip " yields the segments "a", "b", "c.zip", joined as
        // "a/b/c.zip".
        var segments = key.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Catches keys that pass the first check but still reduce to nothing or to a dot segment,
        // such as "//" (no segments) or "a/./b" (a "." segment).
        if (segments.Length == 0
            || segments.Any(segment => segment is "." or ".."))
        {
            return false;
        }

        // The folder text goes through RemoteBackupPath.NormalizeFolder before use; if that yields
        // "uploads", the key "a/b.zip" maps to "uploads/b.zip" under "a", that is
        // "uploads/a/b.zip", and an empty result leaves the path relative to the account root.
        var folder = RemoteBackupPath.NormalizeFolder(settings.Text(FolderKey));
        var relative = string.Join('/', segments);
        remotePath = folder.Length == 0 ? relative : folder + "/" + relative;
        return true;
    }

    /// <summary>
    /// Returns null when both host and user are present, otherwise a NotConfigured error whose
    /// message names the first missing value, with host checked before user.
    /// </summary>
    private static Error? Missing(StorageProviderSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Text(HostKey)))
        {
            var error = StorageErrors.NotConfigured;
            error.Message = "آدرس سرور FTP وارد نشده است.";
            return error;
        }

        if (string.IsNullOrWhiteSpace(settings.Text(UserKey)))
        {
            var error = StorageErrors.NotConfigured;
            error.Message = "نام کاربری FTP وارد نشده است.";
            return error;
        }

        return null;
    }

    /// <summary>
    /// Builds the client without connecting; callers must call Connect on it and own its disposal.
    /// </summary>
    private static AsyncFtpClient Connect(StorageProviderSettings settings)
    {
        var host = settings.Require(HostKey);
        var username = settings.Require(UserKey);
        // The password is optional here and becomes an empty string when absent, even though the
        // form marks it required.
        var password = settings.Text(PasswordKey) ?? string.Empty;
        var port = settings.Number(PortKey, 21);

        // Any encryption value other than "explicit" or "none", including an absent one, selects
        // Auto. Passive mode is fixed, timeouts are in milliseconds (20 seconds to connect, 2
        // minutes to read), and certificate validation is skipped only when the trust flag is set.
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

        return new AsyncFtpClient(host, username, password, port, config);
    }

    /// <summary>
    /// یک عمل هم‌گام: ساخت کلاینت، اتصال، انجام عمل و آزادسازی.
    /// تمام خطاهای لایهٔ شبکه به یک خطای Transport تبدیل می‌شوند تا فراخوان فقط
    /// تصمیم‌های خودش را داشته باشد، نه استثناهای FluentFTP.
    /// </summary>
    private async Task<Result<T>> RunAsync<T>(
        StorageProviderSettings settings,
        Func<AsyncFtpClient, string, Task<Result<T>>> operation)
    {
        // Configuration problems return a failure before any client is built, so no connection is
        // attempted.
        if (Missing(settings) is { } problem)
        {
            return Result.Failure<T>(problem);
        }

        // "await using" disposes the client on every exit, including exceptions that are not
        // caught below, such as cancellation.
        await using var client = Connect(settings);

        try
        {
            await client.Connect().ConfigureAwait(false);
            // The raw folder setting is passed as given; callers that need a normalised path, like
            // TestAsync, convert it themselves.
            return await operation(client, settings.Text(FolderKey)).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            _logger.LogError(ex, "An FTP storage operation failed.");
            return Result.Failure<T>(StorageErrors.Transport(Describe(ex)));
        }
    }

    /// <summary>
    /// Same flow as the generic overload, for operations that return a plain Result without a
    /// value.
    /// </summary>
    private async Task<Result> RunAsync(
        StorageProviderSettings settings,
        Func<AsyncFtpClient, string, Task<Result>> operation)
    {
        if (Missing(settings) is { } problem)
        {
            return Result.Failure(problem);
        }

        await using var client = Connect(settings);

        try
        {
            await client.Connect().ConfigureAwait(false);
            return await operation(client, settings.Text(FolderKey)).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            _logger.LogError(ex, "An FTP storage operation failed.");
            return Result.Failure(StorageErrors.Transport(Describe(ex)));
        }
    }

    /// <summary>
    /// Filter for the catch blocks: only these exception types become Transport failures, and all
    /// others, including OperationCanceledException, propagate to the caller.
    /// </summary>
    private static bool IsTransport(Exception ex)
        => ex is FtpException
            or IOException
            or TimeoutException
            or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException
            or InvalidOperationException;

    /// <summary>
    /// Arms are checked in order, so the FTP login-failure arm must stay ahead of the catch-all; a
    /// SocketException, for example, gets the check-address-and-port message, and anything
    /// unmatched gets the FTP prefix followed by the exception's own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        FtpAuthenticationException => "نام کاربری یا رمز عبور FTP پذیرفته نشد.",
        System.Security.Authentication.AuthenticationException
            => "گواهی TLS سرور پذیرفته نشد. اگر گواهی self-signed است، گزینهٔ «پذیرش گواهی نامعتبر» را فعال کنید.",
        TimeoutException or System.Net.Sockets.SocketException
            => "اتصال به سرور FTP برقرار نشد. آدرس، پورت و دسترسی شبکه را بررسی کنید.",
        _ => "خطای FTP: " + ex.Message,
    };
}

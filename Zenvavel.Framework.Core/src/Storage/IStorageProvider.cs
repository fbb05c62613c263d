using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>A place files can be kept (server disk, FTP, S3, ...), addressed by object key.</summary>
public interface IStorageProvider
{
    StorageProviderDescriptor Descriptor { get; }

    Task<Result> TestAsync(StorageProviderSettings settings, CancellationToken cancellationToken = default);

    /// <summary>Stores the content; the value is the key it was stored under.</summary>
    Task<Result<string>> SaveAsync(StorageProviderSettings settings, string key, Stream content, string? contentType, CancellationToken cancellationToken = default);

    Task<Result<Stream>> OpenReadAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default);

    Task<Result<bool>> ExistsAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default);

    Task<Result> DeleteAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default);

    Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(StorageProviderSettings settings, string key, string? downloadFileName, TimeSpan lifetime, CancellationToken cancellationToken = default);
}

using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>Files kept with the site's active storage provider; each file is read back through the provider it was saved with.</summary>
public interface IFileStore
{
    Task<StorageProviderDescriptor?> GetActiveProviderAsync(CancellationToken cancellationToken = default);

    Task<Result<StoredFileInfo>> SaveAsync(FileSaveRequest request, CancellationToken cancellationToken = default);

    Task<Result<Stream>> OpenReadAsync(string providerId, string key, CancellationToken cancellationToken = default);

    Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(string providerId, string key, string? downloadFileName = null,
        TimeSpan? lifetime = null, CancellationToken cancellationToken = default);

    Task<Result<bool>> ExistsAsync(string providerId, string key, CancellationToken cancellationToken = default);

    Task<Result> DeleteAsync(string providerId, string key, CancellationToken cancellationToken = default);
}

/// <summary>Plain files on the server disk, by container (folder) and file name.</summary>
public interface IFileStorage
{
    /// <summary>Saves the content; the value is the stored file name.</summary>
    Task<string> SaveAsync(string container, string fileName, Stream content, CancellationToken cancellationToken = default);

    /// <summary>Null when the file does not exist.</summary>
    Task<Stream?> OpenReadAsync(string container, string fileName, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string container, string fileName, CancellationToken cancellationToken = default);

    /// <summary>False when there was nothing to delete.</summary>
    Task<bool> DeleteAsync(string container, string fileName, CancellationToken cancellationToken = default);
}

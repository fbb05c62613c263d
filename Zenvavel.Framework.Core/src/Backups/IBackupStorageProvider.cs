using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Backups;

/// <summary>A kind of remote place archives are copied to (SFTP, FTP, S3, ...).</summary>
public interface IBackupStorageProvider
{
    BackupStorageDescriptor Descriptor { get; }

    Task<Result> TestAsync(BackupStorageSettings settings, CancellationToken cancellationToken);

    /// <summary>Uploads an archive; the value is the reference to read or delete it by.</summary>
    Task<Result<string>> UploadAsync(BackupStorageSettings settings, string fileName, Stream content, long length,
        IBackupProgress progress, CancellationToken cancellationToken);

    Task<Result<Stream>> OpenReadAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<StoredBackupFile>>> ListAsync(BackupStorageSettings settings, CancellationToken cancellationToken);

    Task<Result> DeleteAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken);
}

/// <summary>Every installed backup storage provider.</summary>
public interface IBackupStorageRegistry
{
    IReadOnlyList<IBackupStorageProvider> All { get; }

    IBackupStorageProvider? Find(string id);
}

/// <summary>Adds backup storage providers to the registry.</summary>
public interface IBackupStorageProviderRegistrar
{
    IEnumerable<IBackupStorageProvider> GetProviders();
}

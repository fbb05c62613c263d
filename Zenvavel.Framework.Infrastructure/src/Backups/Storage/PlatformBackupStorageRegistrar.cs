using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Framework.Infrastructure.Backups.Storage;

/// <summary>The platform's own remote backup destinations: SFTP, FTP and S3.</summary>
internal sealed class PlatformBackupStorageRegistrar(
    SftpBackupStorageProvider sftp,
    FtpBackupStorageProvider ftp,
    S3BackupStorageProvider s3) : IBackupStorageProviderRegistrar
{
    public IEnumerable<IBackupStorageProvider> GetProviders()
    {
        yield return sftp;
        yield return ftp;
        yield return s3;
    }
}

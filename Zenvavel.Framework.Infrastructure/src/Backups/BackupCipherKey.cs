namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>The AES-GCM key that seals the content of a backup's entries (16, 24 or 32 bytes).</summary>
public sealed class BackupCipherKey
{
    public BackupCipherKey(byte[] contentKey)
    {
        ArgumentNullException.ThrowIfNull(contentKey);
        if (contentKey.Length is not (16 or 24 or 32))
        {
            throw new ArgumentException("A backup content key is 16, 24 or 32 bytes long.", nameof(contentKey));
        }

        ContentKey = contentKey;
    }

    public byte[] ContentKey { get; }
}

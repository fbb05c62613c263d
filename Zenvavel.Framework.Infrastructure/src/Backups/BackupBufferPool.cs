using System.Buffers;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>Shared buffers for the backup streams; returned buffers are cleared first, as they held plaintext.</summary>
internal static class BackupBufferPool
{
    public static byte[] Rent(int minimumLength) => ArrayPool<byte>.Shared.Rent(minimumLength);

    /// <summary>Clears and returns <paramref name="buffer"/>; null is ignored.</summary>
    public static void Return(byte[]? buffer)
    {
        if (buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}

using System.Buffers.Binary;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>The framing constants of an encrypted backup entry shared by its writer and reader.</summary>
internal static class BackupCrypto
{
    /// <summary>The four bytes an encrypted entry starts with ("PBE1").</summary>
    public static ReadOnlySpan<byte> Magic => "PBE1"u8;

    /// <summary>The 12-byte chunk nonce: the entry's 8-byte random prefix, then the chunk counter (big-endian).</summary>
    public static void BuildNonce(ReadOnlySpan<byte> prefix, uint counter, Span<byte> nonce)
    {
        prefix[..8].CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce[8..12], counter);
    }

    /// <summary>
    /// The 12 bytes of associated data of a chunk: the magic, the counter and the plaintext length
    /// (both big-endian), so a frame cannot be moved, resized or taken from another format.
    /// </summary>
    public static void BuildAssociatedData(uint counter, int length, Span<byte> associatedData)
    {
        Magic.CopyTo(associatedData);
        BinaryPrimitives.WriteUInt32BigEndian(associatedData[4..8], counter);
        BinaryPrimitives.WriteInt32BigEndian(associatedData[8..12], length);
    }
}

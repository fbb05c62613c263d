/*
 * Provides the helpers for signing site-transfer requests. A random prefixed code is turned, with
 * a session id, into a per-session HMAC key by DeriveSessionKey. Each request is reduced to a
 * canonical payload that includes the SHA-256 of its body from HashBody. Sign then produces a
 * lowercase hex HMAC-SHA256 of that payload, and SignatureEquals compares signatures.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Platform.Features.SiteTransfer.Services;

public static class TransferProtocol
{
    public const string ProtocolVersion = "t1";
    public const string ProtocolHeader = "X-Zenvavel-Transfer";
    public const string SessionHeader = "X-Transfer-Session";
    public const string TimestampHeader = "X-Transfer-Timestamp";
    public const string SignatureHeader = "X-Transfer-Signature";
    public const string OffsetHeader = "X-Transfer-Offset";
    public const string CodePrefix = "psht_";
    public const int ChunkBytes = 4 * 1024 * 1024;
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan StallWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, so a code is 69 characters including the
    /// prefix.
    /// </summary>
    public static string CreateCode()
        => CodePrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    /// <summary>
    /// Codes of 13 characters or fewer get a fixed placeholder. Longer ones keep the prefix plus 4
    /// characters and the last 4, for example "psht_ab12…ef90".
    /// </summary>
    public static string Mask(string code)
        => code.Length <= CodePrefix.Length + 8 ? "psht_…" : code[..( CodePrefix.Length + 4)] + "…" + code[^4..];

    /// <summary>
    /// The session id is the HKDF salt, so one code yields a different key per session. The key is
    /// returned as hex, which Sign decodes back to bytes.
    /// </summary>
    public static string DeriveSessionKey(string code, Guid sessionId)
        => Convert.ToHexString(HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(code), 32, sessionId.ToByteArray(), Encoding.UTF8.GetBytes("zenvavel-transfer-t1"))).ToLowerInvariant();

    /// <summary>
    /// The method is uppercased and the path lowercased, so case differences in either do not
    /// change the signature.
    /// </summary>
    public static string CreateCanonicalPayload(Guid sessionId, string method, string path, long timestamp, long offset, string bodyHashHex)
        => string.Join('\n', ProtocolVersion, sessionId.ToString("D", CultureInfo.InvariantCulture), method.ToUpperInvariant(), path.ToLowerInvariant(), timestamp.ToString(CultureInfo.InvariantCulture), offset.ToString(CultureInfo.InvariantCulture), bodyHashHex.ToLowerInvariant());

    public static string Sign(string sessionKeyHex, string canonicalPayload)
    {
        using var hmac = new HMACSHA256(Convert.FromHexString(sessionKeyHex));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonicalPayload))).ToLowerInvariant();
    }

    /// <summary>
    /// Null is treated as empty.
    /// </summary>
    public static bool SignatureEquals(string left, string right)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left ?? string.Empty), Encoding.UTF8.GetBytes(right ?? string.Empty));

    public static string HashBody(ReadOnlySpan<byte> body) => Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
}

/*
 * Makes and checks authenticator-app codes. CreateSecret draws 20 random bytes and encodes them as
 * Base32, and BuildEnrollmentUri puts that secret into the URI an app scans. TryValidate decodes
 * the same secret, computes the code for the current 30-second step and its two neighbours, and
 * compares each with the typed code. The class keeps no state: the caller must store matchedStep
 * and pass it back as lastUsedStep, or the same code can be used again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>
/// Time-based one-time passwords (RFC 6238: HMAC-SHA1, 6 digits, 30-second steps) with Base32 secrets.
/// </summary>
public static class Totp
{
    /// <summary>
    /// Code hard-codes six digits in its modulus and its "D6" format, so changing this also
    /// requires changing Code.
    /// </summary>
    private const int Digits = 6;
    private const int StepSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>A new random 160-bit secret in unpadded Base32.</summary>
    public static string CreateSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    /// <summary>The <c>otpauth://totp/</c> URI authenticator apps read from a QR code.</summary>
    public static string BuildEnrollmentUri(string issuer, string account, string secret)
    {
        // Issuer and account are escaped separately so that the colon stays a literal separator.
        string label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}"
            + $"&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    /// <summary>
    /// Whether <paramref name="code"/> is the code of the current step or one step either side, and that
    /// step is later than <paramref name="lastUsedStep"/> (a used step never validates again).
    /// </summary>
    public static bool TryValidate(string secret, string? code, long lastUsedStep, DateTimeOffset now, out long matchedStep)
    {
        matchedStep = 0;
        // Removing whitespace lets "123 456" validate; a null code becomes empty and fails the
        // length check.
        string digits = new((code ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (digits.Length != Digits || !digits.All(char.IsAsciiDigit) || !TryFromBase32(secret, out byte[] key))
        {
            return false;
        }

        // For example, 1,000,000,005 Unix seconds divided by 30 gives step 33,333,333.
        long current = now.ToUnixTimeSeconds() / StepSeconds;
        // Checking from the earliest step tolerates about one step of clock drift either way and
        // reports the earliest step that matches.
        for (long step = current - 1; step <= current + 1; step++)
        {
            // Both sides are six ASCII bytes, so the comparison takes the same time whichever
            // digit differs.
            if (step > lastUsedStep && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Code(key, step)), Encoding.ASCII.GetBytes(digits)))
            {
                matchedStep = step;
                return true;
            }
        }

        return false;
    }

    private static string Code(byte[] key, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        byte[] hash = HMACSHA1.HashData(key, counter);
        // The low four bits of the last byte give an offset of 0 to 15, so offset+3 stays inside
        // the 20-byte hash.
        int offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the 31-bit value positive. Then 1,234,567,890 % 1,000,000
        // gives "567890", and 42 pads to "000042".
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
    }

    private static string ToBase32(byte[] data)
    {
        // Rounds up to whole characters: 20 bytes are 160 bits, which give 32 characters.
        var text = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (byte value in data)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // Leftover bits are padded with zeros into one last character, and no '=' padding is
        // written.
        if (bits > 0)
        {
            text.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return text.ToString();
    }

    private static bool TryFromBase32(string? text, out byte[] data)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        // Trailing '=' is ignored and letters match in either case; any other character, such as a
        // space, fails.
        foreach (char character in (text ?? string.Empty).TrimEnd('='))
        {
            int index = Base32Alphabet.IndexOf(char.ToUpperInvariant(character), StringComparison.Ordinal);
            if (index < 0)
            {
                data = [];
                return false;
            }

            buffer = (buffer << 5) | index;
            bits += 5;
            // Bits short of a full byte at the end are dropped, so 32 characters give exactly 20
            // bytes.
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }

        data = [.. bytes];
        return data.Length > 0;
    }
}

using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The shape of a one-time recovery code, and the rules for reading a typed one back.
///
/// A code is 20 characters of an alphabet that drops the look-alikes, written in four
/// groups of five so it survives being read aloud or printed. 32^20 is far beyond what
/// can be guessed online, and each code is single-use, so brute force is not a concern.
/// </summary>
internal static class RecoveryCodeFormat
{
    public const int CodesPerBatch = 10;

    /// <summary>
    /// Thirty-two symbols: digits plus letters without I, L, O and U, so Normalize can map those
    /// four back unambiguously.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupLength = 5;
    private const int GroupCount = 4;

    public static IReadOnlyList<string> CreateBatch()
    {
        var codes = new List<string>(CodesPerBatch);
        for (var i = 0; i < CodesPerBatch; i++)
        {
            codes.Add(Create());
        }

        return codes;
    }

    /// <summary>
    /// Reduces whatever the user typed to the canonical form, or to the empty string
    /// when it cannot be a code at all. Empty means "not worth hashing".
    ///
    /// Hyphens, spaces and case are ignored, and the characters that are easy to
    /// misread are mapped back onto the ones issued. 'O' has no place in the alphabet
    /// and is always a zero typed by hand.
    /// </summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var result = new StringBuilder(GroupLength * GroupCount);
        foreach (var raw in input)
        {
            if (raw is '-' or ' ' or '\t' or '_')
            {
                continue;
            }

            // Mapping happens after upper-casing, so lower-case i, l, o and u are corrected too.
            var character = char.ToUpperInvariant(raw);
            var mapped = character switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                'U' => 'V',
                _ => character,
            };

            // An input fails as soon as a character falls outside the alphabet or a 21st symbol
            // arrives, so overlong input is rejected without reading the rest.
            if (!Alphabet.Contains(mapped, StringComparison.Ordinal) || result.Length == GroupLength * GroupCount)
            {
                return string.Empty;
            }

            result.Append(mapped);
        }

        // Fewer than 20 symbols also yields empty; for example "ABCDE-FGHJK" reduces to 10
        // characters and is rejected.
        return result.Length == GroupLength * GroupCount ? result.ToString() : string.Empty;
    }

    /// <summary>
    /// Stable lookup key for a code. Equal inputs always produce the same fingerprint,
    /// so a code is found with a single indexed query before its hash is confirmed.
    /// </summary>
    public static string Fingerprint(string normalized)
    {
        // Fingerprint expects the normalized form; hashing the hyphenated display form gives a
        // different key. Output is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    private static string Create()
    {
        var result = new StringBuilder(GroupLength * GroupCount + GroupCount - 1);
        for (var group = 0; group < GroupCount; group++)
        {
            if (group > 0)
            {
                result.Append('-');
            }

            for (var i = 0; i < GroupLength; i++)
            {
                // GetInt32 draws uniformly from a cryptographic source, so each symbol is
                // unbiased; 32 divides evenly and carries 5 bits, 100 bits per code.
                result.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
            }
        }

        return result.ToString();
    }
}

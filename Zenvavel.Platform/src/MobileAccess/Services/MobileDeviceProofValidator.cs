/*
 * Checks a signed device proof and reports either success or the reason it failed. The proof is
 * split into three base64url parts, and the header and payload are read as JSON. The checks then
 * run in a fixed order: header type, required claims, request method and URI, issue-time window,
 * optional binding, key thumbprint, and finally the ES256 signature over the first two parts. The
 * injected replay guard is the only state the validator touches, and it is called last, so only
 * proofs that pass every other check use up a token id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvavel.Platform.Features.MobileAccess.Services;

public sealed class MobileDeviceProofValidator
{
    // The proof is three base64url parts, header.payload.signature, signed with ES256
    // over the first two parts.
    public const string Algorithm = "ES256";
    public const string ProofType = "zenvavel-device-proof+jwt";
    public const string HeaderName = "X-Zenvavel-Proof";

    private static readonly JsonSerializerOptions SerializerOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the token ids already accepted for each key; TryConsume returning false means the id
    /// was already accepted.
    /// </summary>
    private readonly MobileProofReplayGuard replayGuard;

    public MobileDeviceProofValidator(MobileProofReplayGuard replayGuard)
    {
        this.replayGuard = replayGuard;
    }

    // Returns null on success, or why it failed. On success, verified holds the key
    // thumbprint, token id and issue time of the accepted proof.
    public MobileProofFailure? Validate(
        string? proof, string? publicKeySpki,
        string method, string uri, TimeSpan allowedSkew, DateTimeOffset now,
        string? expectedBinding, out MobileProof? verified)
    {
        // Set first so that every early return leaves verified null.
        verified = null;

        if (string.IsNullOrWhiteSpace(proof))
        {
            return MobileProofFailure.Missing;
        }

        // A proof with an extra dot splits into more than three parts and is rejected as
        // malformed.
        var parts = proof.Split('.');
        if (parts.Length != 3)
        {
            return MobileProofFailure.Malformed;
        }

        MobileProofHeader? header;
        MobileProofPayload? payload;
        byte[] signature;

        // Decode throws FormatException on bad base64, and the deserializer throws JsonException;
        // both are reported as Malformed.
        try
        {
            header = JsonSerializer.Deserialize<MobileProofHeader>(Decode(parts[0]), SerializerOptions);
            payload = JsonSerializer.Deserialize<MobileProofPayload>(Decode(parts[1]), SerializerOptions);
            signature = Decode(parts[2]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return MobileProofFailure.Malformed;
        }

        if (header == null || payload == null)
        {
            return MobileProofFailure.Malformed;
        }

        if (!string.Equals(header.Algorithm, Algorithm, StringComparison.Ordinal))
        {
            return MobileProofFailure.UnsupportedAlgorithm;
        }

        if (!string.Equals(header.Type, ProofType, StringComparison.Ordinal))
        {
            return MobileProofFailure.UnsupportedAlgorithm;
        }

        if (string.IsNullOrWhiteSpace(payload.TokenId)
            || string.IsNullOrWhiteSpace(payload.KeyThumbprint))
        {
            return MobileProofFailure.Malformed;
        }

        // Method is matched ignoring case; the URI check compares only the authority and path (see
        // TargetsSameUri).
        if (!string.Equals(payload.Method, method, StringComparison.OrdinalIgnoreCase)
            || !TargetsSameUri(payload.Uri, uri))
        {
            return MobileProofFailure.WrongTarget;
        }

        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.IssuedAt);
        // The window is symmetric: with a skew of 5 minutes and now at 12:00, an iat from 11:55 to
        // 12:05 passes.
        if (issuedAt > now + allowedSkew || issuedAt < now - allowedSkew)
        {
            return MobileProofFailure.Expired;
        }

        // The binding is checked only when the caller supplies one; a payload with no bnd then
        // fails.
        if (expectedBinding != null && !FixedTimeEquals(payload.Binding, expectedBinding))
        {
            return MobileProofFailure.WrongBinding;
        }

        // The thumbprint comes from the registered key, not the proof, so a jkt claim naming
        // another key fails here, and so does a missing or non-base64 key.
        var thumbprint = Thumbprint(publicKeySpki);
        if (thumbprint == null || !FixedTimeEquals(payload.KeyThumbprint, thumbprint))
        {
            return MobileProofFailure.BadSignature;
        }

        // The signature covers the header and payload text exactly as received, not a
        // re-serialized form.
        if (!VerifySignature(publicKeySpki!, parts[0] + "." + parts[1], signature))
        {
            return MobileProofFailure.BadSignature;
        }

        // The entry is kept until issuedAt + skew, the last moment this proof could still pass the
        // time check.
        if (!replayGuard.TryConsume(thumbprint, payload.TokenId, issuedAt + allowedSkew))
        {
            return MobileProofFailure.Replayed;
        }

        verified = new MobileProof(thumbprint, payload.TokenId, issuedAt);
        return null;
    }

    // SHA-256 of the DER-encoded key, as lower-case hex.
    public static string? Thumbprint(string? publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(publicKeySpki))
        {
            return null;
        }

        try
        {
            var der = Convert.FromBase64String(publicKeySpki);
            if (der.Length == 0)
            {
                return null;
            }

            // SHA-256 gives 32 bytes, so the result is always 64 lower-case hex characters.
            return Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static bool IsValidPublicKey(string? publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(publicKeySpki))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
            // Only 256-bit curve keys pass, which matches the ES256 signatures that Validate
            // verifies.
            return ecdsa.KeySize == 256;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static bool VerifySignature(string publicKeySpki, string signedPart, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
            // IEEE P1363 means the signature is r and s concatenated, 64 bytes for a 256-bit key,
            // rather than DER.
            return ecdsa.VerifyData(
                Encoding.ASCII.GetBytes(signedPart),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static bool TargetsSameUri(string? claimed, string actual)
    {
        if (string.IsNullOrWhiteSpace(claimed)
            || !Uri.TryCreate(claimed, UriKind.Absolute, out var claimedUri)
            || !Uri.TryCreate(actual, UriKind.Absolute, out var actualUri))
        {
            return false;
        }

        return string.Equals(
                   claimedUri.GetLeftPart(UriPartial.Authority),
                   actualUri.GetLeftPart(UriPartial.Authority),
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(
                   claimedUri.AbsolutePath.TrimEnd('/'),
                   actualUri.AbsolutePath.TrimEnd('/'),
                   StringComparison.Ordinal);
    }

    private static byte[] Decode(string value)
    {
        // Maps the base64url alphabet back to standard base64 and pads to a multiple of four, e.g.
        // length 6 becomes 8 with two '='.
        var padded = value.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight((padded.Length + 3) / 4 * 4, '=');
        return Convert.FromBase64String(padded);
    }

    private static bool FixedTimeEquals(string? left, string? right)
    {
        // An empty left side never matches. Callers pass a non-null right value, and a length
        // mismatch returns early before the constant-time comparison.
        if (string.IsNullOrEmpty(left) || left.Length != right!.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left),
            Encoding.ASCII.GetBytes(right));
    }
}

// The key thumbprint, token id and issue time of a proof that has been accepted.
public sealed record MobileProof(string KeyThumbprint, string TokenId, DateTimeOffset IssuedAt);

/// <summary>
/// The claims read from the proof payload; iat is in Unix seconds and defaults to 0 when absent.
/// </summary>
internal sealed record MobileProofPayload
{
    [JsonPropertyName("htm")] public string? Method { get; init; }
    [JsonPropertyName("htu")] public string? Uri { get; init; }
    [JsonPropertyName("iat")] public long IssuedAt { get; init; }
    [JsonPropertyName("jti")] public string? TokenId { get; init; }
    [JsonPropertyName("jkt")] public string? KeyThumbprint { get; init; }
    [JsonPropertyName("bnd")] public string? Binding { get; init; }
}

internal sealed record MobileProofHeader
{
    [JsonPropertyName("alg")] public string? Algorithm { get; init; }
    [JsonPropertyName("typ")] public string? Type { get; init; }
}

public sealed record MobileDeviceDescription(string? Name, string? Platform, string? Model, string? AppVersion);

/*
 * Checks a downloaded update file in a fixed order: hash and signature metadata must be present,
 * the file's streamed SHA-256 must equal the published hex hash, and a signature over that hash
 * must verify. Each failed step returns Result.Failure with its own error code, and Success comes
 * only after every step passes. The instance overload also requires a key from the trust anchor
 * and lets the anchor check the signature. The static overload imports the caller's ECDSA PEM key
 * itself and reports key, base64 and verification exceptions as one signature_error.
 */
using System.Security.Cryptography;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Verifies a downloaded update package against the pinned update-signing trust anchor: the file's SHA-256
/// must match the service-published hash, and the service signature over that hash must be valid for the
/// trusted public key. Unsigned or tampered packages are rejected.
/// </summary>
public sealed class UpdatePackageVerifier : IUpdatePackageVerifier
{
    private readonly IUpdateTrustAnchor _trustAnchor;

    /// <summary>Creates a verifier bound to the update trust anchor.</summary>
    public UpdatePackageVerifier(IUpdateTrustAnchor trustAnchor)
    {
        _trustAnchor = trustAnchor;
    }

    /// <inheritdoc />
    public Result Verify(string packagePath, string expectedSha256, string signatureBase64)
    {
        // Whitespace-only values count as missing, and this is checked before the file is opened,
        // so a bad request never reads the package.
        if (string.IsNullOrWhiteSpace(expectedSha256) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return Result.Failure(new Error(
                code: "update.verify.metadata",
                description: "اطلاعات صحت بسته (هش/امضا) از سرویس دریافت نشد."));
        }

        var publicKeyPem = _trustAnchor.SigningPublicKeyPem;
        if (publicKeyPem is null)
        {
            return Result.Failure(new Error(
                code: "update.verify.no_public_key",
                description: "کلید امضای سرویس با مرجع اعتماد این نسخه همخوانی ندارد. با پشتیبانی تماس بگیرید."));
        }

        byte[] actualHash;
        // Exceptions from File.OpenRead, such as a missing file or denied access, are not caught
        // and reach the caller.
        using (var stream = File.OpenRead(packagePath))
        {
            actualHash = SHA256.HashData(stream);
        }

        // ToHexString produces uppercase hex, so OrdinalIgnoreCase lets the service publish either
        // case: "ab12…" matches "AB12…". A value of a different length never matches.
        if (!Convert.ToHexString(actualHash).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure(new Error(
                code: "update.verify.hash_mismatch",
                description: "هش فایل دانلودشده با اطلاعات سرویس مطابقت ندارد. دانلود خراب یا دستکاری شده است."));
        }

        byte[] signature;
        try
        {
            // Undecodable base64 is reported as signature_error, which keeps it apart from a
            // well-formed signature that fails verification.
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return Result.Failure(new Error(
                code: "update.verify.signature_error",
                description: "بررسی امضای دیجیتال بسته ناموفق بود."));
        }

        // The signature is checked over the computed hash. After the comparison above, that hash
        // equals the published one, so the signature covers the actual file contents.
        if (!_trustAnchor.VerifyHash(actualHash, signature))
        {
            return Result.Failure(new Error(
                code: "update.verify.bad_signature",
                description: "امضای دیجیتال بسته معتبر نیست. بسته از منبع مورد اعتماد صادر نشده است."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Verifies a package against an explicitly supplied signing key, independent of the pinned
    /// trust anchor.
    /// </summary>
    public static Result Verify(string packagePath, string expectedSha256, string signatureBase64, string signingPublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return Result.Failure(new Error(
                code: "update.verify.metadata",
                description: "اطلاعات صحت بسته (هش/امضا) از سرویس دریافت نشد."));
        }

        byte[] actualHash;
        using (var stream = File.OpenRead(packagePath))
        {
            actualHash = SHA256.HashData(stream);
        }

        if (!Convert.ToHexString(actualHash).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure(new Error(
                code: "update.verify.hash_mismatch",
                description: "هش فایل دانلودشده با اطلاعات سرویس مطابقت ندارد. دانلود خراب یا دستکاری شده است."));
        }

        // The signing key is ECDSA; a malformed key or signature is reported as a signature error.
        try
        {
            // The key is created and imported inside the try, so a malformed PEM is caught there
            // too.
            using var key = ECDsa.Create();
            key.ImportFromPem(signingPublicKeyPem);
            // Decoding here, inside the same try, sends FormatException to the shared
            // signature_error result.
            byte[] signature = Convert.FromBase64String(signatureBase64);
            if (!key.VerifyHash(actualHash, signature))
            {
                return Result.Failure(new Error(
                    code: "update.verify.bad_signature",
                    description: "امضای دیجیتال بسته معتبر نیست. بسته از منبع مورد اعتماد صادر نشده است."));
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return Result.Failure(new Error(
                code: "update.verify.signature_error",
                description: "بررسی امضای دیجیتال بسته ناموفق بود."));
        }

        return Result.Success();
    }
}

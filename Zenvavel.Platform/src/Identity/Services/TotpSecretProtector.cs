/*
 * Encrypts and decrypts authenticator seeds with ASP.NET Core Data Protection, chaining a fixed
 * root purpose and a per-user sub-purpose so that a ciphertext opens only for the user it was made
 * for. Unprotect turns blank input or a failed decryption into null instead of throwing.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Purpose-isolated protection for authenticator seeds.</summary>
internal sealed class TotpSecretProtector
{
    private const string Purpose = "Zenvavel.Identity.TotpSecret.v1";
    private readonly IDataProtector _rootProtector;
    private readonly ILogger<TotpSecretProtector> _logger;

    public TotpSecretProtector(IDataProtectionProvider dataProtectionProvider, ILogger<TotpSecretProtector> logger)
    {
        ArgumentNullException.ThrowIfNull(dataProtectionProvider);
        // The root purpose is part of every key derivation, so changing the Purpose string makes
        // previously stored seeds undecryptable.
        _rootProtector = dataProtectionProvider.CreateProtector(Purpose);
        _logger = logger;
    }

    /// <summary>Protects a seed under a user-bound sub-purpose.</summary>
    public string Protect(Guid userId, string secretBase32) => ForUser(userId).Protect(secretBase32);

    /// <summary>Returns null for malformed, missing, or cross-site ciphertext.</summary>
    public string? Unprotect(Guid userId, string? protectedSecret)
    {
        if (string.IsNullOrWhiteSpace(protectedSecret))
        {
            return null;
        }

        try
        {
            return ForUser(userId).Unprotect(protectedSecret);
        }
        catch (CryptographicException)
        {
            _logger.LogError("The authenticator secret for user {UserId} cannot be decrypted with this site's keyring.", userId);
            return null;
        }
    }

    /// <summary>
    /// "N" formats the id as 32 hex digits without hyphens, giving each user a stable sub-purpose
    /// across calls.
    /// </summary>
    private IDataProtector ForUser(Guid userId) => _rootProtector.CreateProtector(userId.ToString("N"));
}

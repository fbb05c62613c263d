using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Security;

/// <summary>
///     <see cref="ISettingsSecretProtector"/> over ASP.NET Core data protection. The ciphertext is bound to the
///     "Zenvavel.Settings.Secret.v1" purpose.
/// </summary>
internal sealed class DataProtectionSettingsSecretProtector(
    IDataProtectionProvider dataProtectionProvider,
    ILogger<DataProtectionSettingsSecretProtector> logger) : ISettingsSecretProtector
{
    private const string Purpose = "Zenvavel.Settings.Secret.v1";

    /// <summary>
    /// The purpose string isolates this ciphertext; changing it makes every stored secret
    /// unreadable.
    /// </summary>
    private readonly IDataProtector _protector =
        (dataProtectionProvider ?? throw new ArgumentNullException(nameof(dataProtectionProvider))).CreateProtector(Purpose);

    /// <summary>
    /// Blank input is stored as null, so "not configured" and whitespace look the same.
    /// </summary>
    public string? Protect(string? plainText) =>
        string.IsNullOrWhiteSpace(plainText) ? null : _protector.Protect(plainText);

    public string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText))
        {
            return null;
        }

        try
        {
            // Unprotect throws CryptographicException on tampered input or missing keys, which is
            // caught below.
            return _protector.Unprotect(protectedText);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A stored secret we cannot read - the data-protection key ring lost or rotated past its retention. Treat
            // the control as NOT configured rather than throwing and taking the whole settings page down with it.
            logger.LogWarning("A stored settings secret could not be decrypted with the current data-protection keyring and is being treated as not configured. Re-enter the value to restore it.");
            return null;
        }
    }
}

namespace Zenvavel.Framework.Core.Security;

/// <summary>Encrypts secrets stored inside settings documents.</summary>
public interface ISettingsSecretProtector
{
    /// <summary>The protected form of <paramref name="plainText"/>; null or empty passes through.</summary>
    string? Protect(string? plainText);

    /// <summary>The plain text of <paramref name="protectedText"/>; null when it cannot be read.</summary>
    string? Unprotect(string? protectedText);
}

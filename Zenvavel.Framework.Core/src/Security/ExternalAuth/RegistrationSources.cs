namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Rules for registration source keys (how an account came to exist: <c>local</c>, <c>google</c>, ...).</summary>
public static class RegistrationSources
{
    /// <summary>The longest key allowed.</summary>
    public const int MaxKeyLength = 32;

    /// <summary>
    /// A key is 1 to <see cref="MaxKeyLength"/> characters of lowercase ASCII letters, digits, '.', '-' or '_'.
    /// </summary>
    public static bool IsValidKey(string? key) =>
        !string.IsNullOrEmpty(key)
        && key.Length <= MaxKeyLength
        && key.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-' or '_');
}

namespace Zenvavel.Framework.Core.Localization;

/// <summary>Rules shared by translation keys and culture codes.</summary>
public static class TranslationConstants
{
    /// <summary>The longest key stored.</summary>
    public const int MaxKeyLength = 256;

    /// <summary>A key is not blank and, trimmed, at most <see cref="MaxKeyLength"/> characters.</summary>
    public static bool IsValidKey(string? key) =>
        !string.IsNullOrWhiteSpace(key) && key.Trim().Length <= MaxKeyLength;
}

namespace Zenvavel.Platform.Features.Localization;

/// <summary>Permission keys contributed by the translations feature folder.</summary>
public static class TranslationPermissions
{
    /// <summary>Permission category for translation administration.</summary>
    public const string Category = "Localization";

    /// <summary>Translation mutation.</summary>
    public const string Manage = "admin.translations.manage";
}

namespace Zenvavel.Platform.Features.Localization;

/// <summary>Permission keys contributed by the localization feature folder.</summary>
public static class LanguagePermissions
{
    /// <summary>Permission category for language administration.</summary>
    public const string Category = "Localization";

    /// <summary>Language mutation.</summary>
    public const string Manage = "admin.languages.manage";
}

namespace Zenvavel.Framework.Core.Theming;

/// <summary>The public theme the current site (or a permitted preview) renders with.</summary>
public interface IThemeContext
{
    string ActiveThemeName { get; }

    ThemeDescriptor? ActiveTheme { get; }

    /// <summary>Whether the active theme comes from a preview request rather than the site setting.</summary>
    bool IsPreview { get; }
}

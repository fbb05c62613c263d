namespace Zenvavel.Framework.Core.Theming;

/// <summary>The themes found at start-up and the active chain (active theme first, then its parents).</summary>
public interface IThemeRegistry
{
    IReadOnlyCollection<ThemeDescriptor> All { get; }

    IReadOnlyList<ThemeDescriptor> ActiveChain { get; }

    /// <summary>Looks a theme up by id, ignoring case.</summary>
    ThemeDescriptor? Find(string id);
}

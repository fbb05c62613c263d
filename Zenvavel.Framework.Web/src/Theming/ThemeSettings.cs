using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// The site setting owned by the theming subsystem: which public theme renders the site.
/// Stored in the platform setting store under <see cref="SettingsKey"/>.
/// </summary>
public sealed class ThemeSettings : ISettings
{
    /// <summary>The setting store key.</summary>
    public static string SettingsKey { get; } = "platform.theme";

    /// <summary>
    /// Id of the active public theme.
    /// </summary>
    public string ActivePublicTheme { get; set; } = "default";
}

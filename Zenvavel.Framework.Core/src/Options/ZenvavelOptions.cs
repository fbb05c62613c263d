namespace Zenvavel.Framework.Core.Options;

/// <summary>The <c>Zenvavel</c> configuration section: where the host keeps its extensions and data files.</summary>
public sealed class ZenvavelOptions
{
    public const string SectionName = "Zenvavel";

    /// <summary>The plugins folder, relative to the content root unless rooted.</summary>
    public string PluginsPath { get; set; } = "plugins";

    /// <summary>The themes folder, relative to the content root unless rooted.</summary>
    public string ThemesPath { get; set; } = "themes";

    /// <summary>The translation files folder, relative to the content root unless rooted; blank for none.</summary>
    public string? TranslationsPath { get; set; } = Path.Combine("App_Data", "translations");

    /// <summary>The culture of the site when nothing else chooses one.</summary>
    public string DefaultCulture { get; set; } = "fa-IR";
}

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Resolved filesystem locations of the theming layer's read side. Resolved from the
/// <c>Zenvavel</c> options section, so there is exactly one definition of "the themes folder".
/// </summary>
public sealed class ThemePaths
{
    /// <param name="themesRoot">Directory holding one folder per theme.</param>
    public ThemePaths(string themesRoot)
    {
        ThemesRoot = themesRoot;
    }

    /// <summary>Directory containing one folder per theme, absolute.</summary>
    public string ThemesRoot { get; }

    /// <summary>Resolves the locations from the Zenvavel options section.</summary>
    public static ThemePaths Resolve(IHostEnvironment environment, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(configuration);

        // A missing Zenvavel section falls back to default options, so ThemesPath always comes
        // from a ZenvavelOptions instance.
        var options = configuration.GetSection("Zenvavel").Get<ZenvavelOptions>() ?? new ZenvavelOptions();
        // A relative ThemesPath is taken against the content root and normalised to an absolute
        // path; an absolute ThemesPath replaces the root entirely.
        return new ThemePaths(Path.GetFullPath(Path.Combine(environment.ContentRootPath, options.ThemesPath)));
    }
}

/*
 * Holds the internal policy key strings for plugin and theme modules.
 */
using Microsoft.AspNetCore.Http;

namespace Zenvavel.Framework.Web.Modules;

internal static class ModulePolicyKeys
{
    public const string Plugins = "zenvavel.modules.plugins";
    public const string Themes = "zenvavel.modules.themes";
}

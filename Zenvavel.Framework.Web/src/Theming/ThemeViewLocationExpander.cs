using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Panels;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Consults the active theme chain for a view before falling back to the view locations
/// already registered on RazorViewEngineOptions.
/// </summary>
public sealed class ThemeViewLocationExpander : IViewLocationExpander
{
    /// <summary>
    /// Values key under which <see cref="PopulateValues"/> records the active theme chain.
    /// </summary>
    private const string ChainKey = "zenvavel-theme-chain";

    /// <summary>
    /// Values key under which <see cref="PopulateValues"/> records the panel owning the current area.
    /// Absent when no registered panel covers the area.
    /// </summary>
    private const string PanelKey = "zenvavel-panel";

    /// <summary>Separator for the chain carried in <see cref="ChainKey"/>; a control character.</summary>
    private const char ChainSeparator = '\u001F';

    /// <inheritdoc />
    /// <remarks>
    /// Records the active theme chain (active theme first, then declared parents, cycle-checked and
    /// depth-capped at eight) on the per-request values so <see cref="ExpandViewLocations"/>
    /// can read it. Values holds scalar strings only; the whole chain is stored as one dedicated entry.
    /// Nothing is recorded for a panel that does not allow theme view overrides.
    /// </remarks>
    public void PopulateValues(ViewLocationExpanderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var services = context.ActionContext.HttpContext.RequestServices;
        // A null AreaName or a missing panel registry leaves panel null, and the request is then
        // handled as an ordinary, non-panel one.
        var panel = services.GetService<IPanelRegistry>()?.FindByArea(context.AreaName);
        // A panel that forbids overrides records neither key, so ExpandViewLocations returns the
        // host locations untouched.
        if (panel is not null && !panel.AllowThemeViewOverrides)
        {
            return;
        }

        if (panel is not null)
        {
            context.Values[PanelKey] = panel.Id;
        }

        var active = services.GetService<IThemeContext>()?.ActiveThemeName;
        if (string.IsNullOrEmpty(active))
        {
            return;
        }

        var registry = services.GetService<IThemeRegistry>();
        var chain = BuildChain(active, registry);
        // The chain is stored as one joined string because Values is keyed to scalar strings. The
        // unit separator cannot occur in a canonical id, so Split restores the same list.
        context.Values[ChainKey] = string.Join(ChainSeparator, chain);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Prepends the theme view paths of each chain member, then the original, unmodified
    /// <paramref name="viewLocations"/> enumeration.
    /// </remarks>
    public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(viewLocations);

        if (!context.Values.TryGetValue(ChainKey, out var stored) || string.IsNullOrEmpty(stored))
        {
            return viewLocations;
        }

        context.Values.TryGetValue(PanelKey, out var panelId);
        // A missing PanelKey leaves panelId null, which drops the panel-specific locations.
        return Expand(stored.Split(ChainSeparator), panelId, context.ViewName, viewLocations);
    }

    private static List<string> BuildChain(string active, IThemeRegistry? registry)
    {
        List<string> chain = new() { active };
        if (registry is null)
        {
            return chain;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { active };
        // An active theme unknown to the registry has no parent, giving a single-element chain.
        var parent = registry.Find(active)?.Parent;
        while (!string.IsNullOrEmpty(parent))
        {
            // Capped and cycle-checked here as well, independent of the registry's own checks.
            if (!seen.Add(parent) || chain.Count >= 8)
            {
                break;
            }

            chain.Add(parent);
            parent = registry.Find(parent)?.Parent;
        }

        return chain;
    }

    private static IEnumerable<string> Expand(string[] chain, string? panelId, string viewName, IEnumerable<string> viewLocations)
    {
        // Theme locations come first, in chain order, ahead of the ordinary host locations.
        foreach (var theme in chain)
        {
            foreach (var location in ThemeLocations(theme, panelId, viewName))
            {
                yield return location;
            }
        }

        foreach (var location in viewLocations)
        {
            yield return location;
        }
    }

    private static IEnumerable<string> ThemeLocations(string theme, string? panelId, string viewName)
    {
        // A component view is probed first under the panel's own Components folder, then under the
        // component's own folder, before the ordinary theme locations.
        if (ZenvavelComponentViews.TryGetComponentPath(viewName, out var component, out var componentView))
        {
            if (!string.IsNullOrEmpty(panelId))
            {
                // Component paths are filled in directly, while the generic ones below keep the
                // {0}/{1} placeholders for Razor to substitute.
                yield return $"/Themes/{theme}/Views/Panels/{panelId}/Shared/Components/{component}/{componentView}.cshtml";
            }

            yield return $"/Themes/{theme}/Views/{ZenvavelComponentViews.FolderFor(component)}/{component}/{componentView}.cshtml";
        }

        if (!string.IsNullOrEmpty(panelId))
        {
            // Doubled braces produce the literal {1} and {0} Razor placeholders, which stand for
            // the controller and the view name.
            yield return $"/Themes/{theme}/Views/Panels/{panelId}/Shared/Components/{{1}}/{{0}}.cshtml";
            yield return $"/Themes/{theme}/Views/Panels/{panelId}/{{1}}/{{0}}.cshtml";
            yield return $"/Themes/{theme}/Views/Panels/{panelId}/Shared/{{0}}.cshtml";
        }

        yield return $"/Themes/{theme}/Views/Shared/Components/{{1}}/{{0}}.cshtml";
        yield return $"/Themes/{theme}/Views/{{1}}/{{0}}.cshtml";
        yield return $"/Themes/{theme}/Views/Shared/{{0}}.cshtml";
    }
}

using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Razor;

namespace Zenvavel.Framework.Web.Mvc;

/// <summary>
/// Maps a component name to the folder its component views live in.
/// <see cref="ZenvavelViewLocationExpander"/> reads this to route a <c>Components/&lt;Type&gt;/&lt;view&gt;</c>
/// view name to the platform's <c>Views/PageBuilder/&lt;Type&gt;/&lt;view&gt;.cshtml</c> or
/// <c>Views/Widgets/&lt;Type&gt;/&lt;view&gt;.cshtml</c>.
/// </summary>
internal static class ZenvavelComponentViews
{
    private const string PageBuilderFolder = "PageBuilder";
    private const string WidgetsFolder = "Widgets";

    /// <summary>
    /// Ordinal match: any component name not listed here, including a differently cased one, goes
    /// to Widgets.
    /// </summary>
    private static readonly HashSet<string> PageBuilderComponents = new(StringComparer.Ordinal)
    {
        "PageDocument",
        "PageBuilderNode",
        "PageBuilderBlock",
        "LayoutPart",
        "BuilderSurface",
    };

    internal static string FolderFor(string component) =>
        PageBuilderComponents.Contains(component) ? PageBuilderFolder : WidgetsFolder;

    internal static bool TryGetComponentPath(string viewName, out string component, out string componentView)
    {
        // Empty segments are dropped, so Components//X/y or a trailing slash still parse as three
        // segments.
        var segments = viewName.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 3 && string.Equals(segments[0], "Components", StringComparison.Ordinal))
        {
            component = segments[1];
            componentView = segments[2];
            return true;
        }

        component = string.Empty;
        componentView = string.Empty;
        return false;
    }
}

/// <summary>
/// View location expander that resolves a controller view to its owning feature's folder first
/// (<c>/Features/&lt;Feature&gt;/Views/&lt;Controller&gt;/&lt;action&gt;.cshtml</c>, then
/// <c>/Features/&lt;Feature&gt;/Views/Shared/&lt;view&gt;.cshtml</c>), then falls back to the
/// default view locations.
/// </summary>
/// <remarks>
/// A view name of the form <c>Components/&lt;Component&gt;/&lt;view&gt;</c> is additionally looked up
/// under the platform's <c>Views/PageBuilder</c> or <c>Views/Widgets</c> folder before the defaults.
/// </remarks>
public sealed class ZenvavelViewLocationExpander : IViewLocationExpander
{
    /// <summary>
    /// Must equal FeatureControllerModelConvention.FeatureKey, which writes the value this reads.
    /// </summary>
    private const string FeatureValueKey = "zenvavel-feature";

    public void PopulateValues(ViewLocationExpanderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.ActionContext.ActionDescriptor is ControllerActionDescriptor descriptor
            && descriptor.Properties.TryGetValue(FeatureValueKey, out var value)
            && value is string feature)
        {
            // Storing the feature in Values makes it part of the view lookup cache key, so two
            // features with the same controller name don't share cached paths.
            context.Values[FeatureValueKey] = feature;
        }
    }

    public IEnumerable<string> ExpandViewLocations(
        ViewLocationExpanderContext context,
        IEnumerable<string> viewLocations)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(viewLocations);

        if (!context.Values.TryGetValue(FeatureValueKey, out var feature) || string.IsNullOrEmpty(feature))
        {
            return ExpandPlatformExtensions(context.ViewName, viewLocations);
        }

        return ExpandWithFeature(feature, context.ViewName, viewLocations);
    }

    private static IEnumerable<string> ExpandWithFeature(
        string featureName,
        string viewName,
        IEnumerable<string> viewLocations)
    {
        // {1} is the controller name and {0} the view name, filled in by Razor.
        yield return "/Features/" + featureName + "/Views/{1}/{0}.cshtml";
        yield return "/Features/" + featureName + "/Views/Shared/{0}.cshtml";

        foreach (var location in ExpandPlatformExtensions(viewName, viewLocations))
        {
            yield return location;
        }
    }

    private static IEnumerable<string> ExpandPlatformExtensions(string viewName, IEnumerable<string> viewLocations)
    {
        if (ZenvavelComponentViews.TryGetComponentPath(viewName, out var component, out var componentView))
        {
            // Inserted ahead of the defaults, so a component view here wins over one at the
            // standard Components path.
            yield return $"/Views/{ZenvavelComponentViews.FolderFor(component)}/{component}/{componentView}.cshtml";
        }

        foreach (var location in viewLocations)
        {
            yield return location;
        }
    }
}

using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Zenvavel.Framework.Web.Mvc;

/// <summary>
/// An <see cref="IControllerModelConvention"/> that tags every action in a feature-folder controller
/// with its feature's name, so <see cref="ZenvavelViewLocationExpander"/> can search the feature's own
/// view folder first.
/// </summary>
/// <remarks>
/// The feature name is stored in <see cref="ControllerModel.Properties"/> and in every action's
/// properties; the view location expander reads it back from the action descriptor's properties.
/// </remarks>
public sealed class FeatureControllerModelConvention : IControllerModelConvention
{
    /// <summary>The properties key under which the convention stores the feature name.</summary>
    public const string FeatureKey = "zenvavel-feature";

    /// <summary>
    /// Controllers outside a Features namespace get no tag and fall back to default view lookup.
    /// </summary>
    public void Apply(ControllerModel controller)
    {
        ArgumentNullException.ThrowIfNull(controller);

        var feature = GetFeatureName(controller.ControllerType.Namespace);
        if (feature is null)
        {
            return;
        }

        controller.Properties[FeatureKey] = feature;
        foreach (var action in controller.Actions)
        {
            action.Properties[FeatureKey] = feature;
        }
    }

    /// <summary>
    /// The segment of a fully-qualified namespace immediately after the <c>Features</c> segment,
    /// or <c>null</c> when the namespace carries no feature segment.
    /// </summary>
    private static string? GetFeatureName(string? controllerNamespace)
    {
        if (string.IsNullOrEmpty(controllerNamespace))
        {
            return null;
        }

        var segments = controllerNamespace.Split('.');
        // Only the first segment exactly named Features counts, case-sensitive. E.g.
        // App.Features.Billing.Controllers gives Billing.
        var featureIndex = Array.IndexOf(segments, "Features");
        // A namespace ending in Features has no following segment and yields null.
        if (featureIndex < 0 || featureIndex >= segments.Length - 1)
        {
            return null;
        }

        return segments[featureIndex + 1];
    }
}

/*
 * Holds the registry's entry for one widget: the stored key, the builder's labels, the settings
 * and processor types, the view component that renders it, and its permission and cache policy.
 */
namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A registered page-builder widget.</summary>
public sealed class WidgetDescriptor
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public required string Category { get; init; }

    public string? Icon { get; init; }

    public Type? SettingsType { get; init; }

    public Type? SettingsProcessorType { get; init; }

    public required Type ComponentType { get; init; }

    public string? RequiredPermission { get; init; }

    public WidgetCachePolicy CachePolicy { get; init; } = WidgetCachePolicy.None;
}

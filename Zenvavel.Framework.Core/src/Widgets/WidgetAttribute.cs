namespace Zenvavel.Framework.Core.Widgets;

/// <summary>
/// Declares a view component as a page-builder widget; widget providers read it to build the
/// widget's <see cref="WidgetDescriptor"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class WidgetAttribute(string type) : Attribute
{
    /// <summary>The stable widget key (its type) stored in page documents.</summary>
    public string Name { get; } = type;

    /// <summary>The name shown in the builder; null falls back to <see cref="Name"/>.</summary>
    public string? DisplayName { get; set; }

    public string Category { get; set; } = "other";

    public string? Icon { get; set; }

    public Type? SettingsType { get; set; }

    /// <summary>An <see cref="IWidgetSettingsProcessor"/> resolved from the container when settings are saved.</summary>
    public Type? SettingsProcessorType { get; set; }

    public string? RequiredPermission { get; set; }

    public bool IsCacheable { get; set; }

    /// <summary>How long a cacheable widget's output may be reused.</summary>
    public int CacheDurationSeconds { get; set; } = 300;
}

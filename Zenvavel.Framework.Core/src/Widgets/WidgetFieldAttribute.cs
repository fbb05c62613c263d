namespace Zenvavel.Framework.Core.Widgets;

/// <summary>How a widget setting is edited in the builder.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class WidgetFieldAttribute(WidgetFieldKind kind) : Attribute
{
    public WidgetFieldKind Kind { get; } = kind;

    /// <summary>Position among the widget's fields; lower comes first.</summary>
    public int Order { get; set; }

    /// <summary>Visible lines for multi-line editors; 0 leaves the editor's default.</summary>
    public int Rows { get; set; }

    /// <summary>Fixed options as "value:label|value:label".</summary>
    public string? Options { get; set; }

    public string? ItemLabel { get; set; }

    public string? AddLabel { get; set; }

    /// <summary>The item property whose value titles each repeater item.</summary>
    public string? ItemTitleField { get; set; }

    public int MinItems { get; set; }

    public int MaxItems { get; set; }

    /// <summary>The lookup source a picker reads from.</summary>
    public string? Source { get; set; }
}

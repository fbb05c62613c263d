namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A form as the form widget renders it; <paramref name="HoneypotField"/> names the hidden anti-spam input.</summary>
public sealed record WidgetFormDefinition(
    Guid FormId,
    string SubmitUrl,
    string SubmitLabel,
    IReadOnlyList<WidgetFormField> Fields,
    string HoneypotField);

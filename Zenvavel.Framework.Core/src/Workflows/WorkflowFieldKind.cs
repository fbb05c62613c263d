namespace Zenvavel.Framework.Core.Workflows;

/// <summary>How the editor shows a settings field.</summary>
public enum WorkflowFieldKind
{
    /// <summary>Inferred from the property type.</summary>
    Default,
    Text,
    Multiline,
    Number,
    Boolean,
    Enum,
    /// <summary>A <see cref="TimeSpan"/>.</summary>
    Duration,
    /// <summary>A whole number of minutes.</summary>
    DurationMinutes,
    Url,
    /// <summary>Text with <c>{{variable}}</c> placeholders.</summary>
    Expression,
    /// <summary>The name of a variable the step writes.</summary>
    VariableName,
    /// <summary>A stable machine key.</summary>
    Identifier,
    FormPicker,
    DataSource,
    NotificationTemplate,
    /// <summary>Not shown or saved by the editor.</summary>
    Hidden,
}

/*
 * Turns each activity descriptor from the Core registry into an editor-facing schema, built once
 * on the first GetSchemas call and reused afterwards. Project copies the descriptor's metadata,
 * ports and produced names, and turns each readable and writable public property of its settings
 * type into an editor field. ProjectField combines WorkflowFieldAttribute, the DataAnnotations
 * attributes, inference from the property type, option parsing and defaults read from a freshly
 * created settings instance.
 */
using System.Reflection;
using System.Text.Json;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Web.Workflows;

/// <summary>
/// Builds the design-time activity schemas once from the Core registry and settings attributes.
/// </summary>
public sealed class WorkflowActivitySchemaProvider
{
    private readonly Lazy<IReadOnlyList<WorkflowActivitySchema>> _schemas;

    public WorkflowActivitySchemaProvider(IWorkflowActivityRegistry registry)
    {
        // ExecutionAndPublication runs the factory at most once, even when several threads call
        // GetSchemas together. The registry is enumerated on that first call, not in the
        // constructor, and an exception thrown by the factory is cached and rethrown on later
        // calls.
        _schemas = new Lazy<IReadOnlyList<WorkflowActivitySchema>>(() =>
        {
            var schemas = new List<WorkflowActivitySchema>();
            // OrderBy is a stable sort, so activities sharing a category keep the registry's
            // order. Categories compare ordinally, so "Zeta" sorts before "alpha".
            schemas.AddRange(registry.All.Select(Project).OrderBy(schema => schema.Category, StringComparer.Ordinal));
            return schemas.AsReadOnly();
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<WorkflowActivitySchema> GetSchemas()
    {
        return _schemas.Value;
    }

    /// <summary>
    /// Projects one registry descriptor, reading optional Display and Range metadata into editor fields.
    /// </summary>
    private static WorkflowActivitySchema Project(WorkflowActivityDescriptor descriptor)
    {
        var annotatedFields = new List<(int Order, WorkflowEditorField Field)>();

        if (descriptor.SettingsType is { } settingsType)
        {
            // A null result leaves every field of this activity with a null default rather than
            // skipping its fields.
            var defaults = TryCreateDefaults(settingsType);
            foreach (var property in settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only or write-only properties cannot round-trip through the editor, so they
                // get no field.
                if (!property.CanRead || !property.CanWrite)
                {
                    continue;
                }

                var annotation = property.GetCustomAttribute<WorkflowFieldAttribute>();
                if (annotation?.Kind == WorkflowFieldKind.Hidden)
                {
                    continue;
                }

                // Unannotated properties get order 100, so a field annotated with Order 10 lists
                // before them and one with Order 200 after.
                annotatedFields.Add((annotation?.Order ?? 100, ProjectField(property, annotation, defaults)));
            }
        }

        var ports = new List<WorkflowEditorPort>();
        ports.AddRange(descriptor.Ports.Select(port => new WorkflowEditorPort(port.Name, port.DisplayName, port.Description)));
        var editorPorts = ports.AsReadOnly();

        var fields = new List<WorkflowEditorField>();
        // A stable sort keeps properties with equal order in the order GetProperties returned
        // them.
        fields.AddRange(annotatedFields.OrderBy(item => item.Order).Select(item => item.Field));
        var editorFields = fields.AsReadOnly();

        var produces = new List<string>();
        produces.AddRange(descriptor.Produces.Select(produced => produced.Name));

        return new WorkflowActivitySchema(
            descriptor.Name,
            descriptor.DisplayName,
            descriptor.Description,
            descriptor.Category,
            descriptor.Icon,
            descriptor.Owner,
            descriptor.IsTrigger,
            descriptor.CanSuspend,
            descriptor.HasSideEffects,
            descriptor.SettingsType is not null && typeof(IWorkflowPortSource).IsAssignableFrom(descriptor.SettingsType),
            descriptor.RequiredPermission,
            editorPorts,
            editorFields,
            produces.AsReadOnly());
    }

    /// <summary>
    /// Creates a default settings instance; a type without a usable parameterless constructor simply has none.
    /// </summary>
    private static object? TryCreateDefaults(Type settingsType)
    {
        try
        {
            // A constructor that throws surfaces as TargetInvocationException, and a missing
            // parameterless one as MissingMethodException. Both give null here, while any other
            // exception propagates out of schema building.
            return Activator.CreateInstance(settingsType);
        }
        catch (Exception exception) when (exception is MissingMethodException or TargetInvocationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps one public settings property to an editor field.
    /// </summary>
    private static WorkflowEditorField ProjectField(PropertyInfo property, WorkflowFieldAttribute? attribute, object? defaults)
    {
        var display = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
        var range = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.RangeAttribute>();
        var stringLength = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.StringLengthAttribute>();

        // A non-Default Kind on the attribute wins, and Default or no attribute falls back to type
        // inference.
        var kind = attribute?.Kind is { } explicitKind && explicitKind != WorkflowFieldKind.Default
            ? explicitKind
            : Infer(property);

        // Explicit options win, and enum names are only a fallback; a non-enum property without
        // options gets null.
        var options = ParseOptions(attribute?.Options) ?? OptionsFromEnum(property);

        return new WorkflowEditorField(
            JsonNamingPolicy.CamelCase.ConvertName(property.Name),
            display?.Name ?? property.Name,
            JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()),
            property.GetCustomAttribute<System.ComponentModel.DataAnnotations.RequiredAttribute>() is not null,
            range is not null ? Convert.ToDouble(range.Minimum, System.Globalization.CultureInfo.InvariantCulture) : null,
            range is not null ? Convert.ToDouble(range.Maximum, System.Globalization.CultureInfo.InvariantCulture) : null,
            stringLength?.MaximumLength,
            attribute?.Rows is > 0 and var rows ? rows : null,
            attribute?.Group,
            attribute?.Help ?? display?.Description,
            options,
            ReadDefault(property, defaults));
    }

    /// <summary>
    /// Enum defaults travel as their name rather than the numeric value.
    /// </summary>
    private static object? ReadDefault(PropertyInfo property, object? defaults)
    {
        if (defaults is null)
        {
            return null;
        }

        var value = property.GetValue(defaults);
        // A default of Priority.High is sent as "High", which matches the option values
        // OptionsFromEnum produces.
        return value is Enum enumValue ? enumValue.ToString() : value;
    }

    /// <summary>
    /// Conservative shape inference; name hints (Guid+Form, string+Url) refine it.
    /// </summary>
    private static WorkflowFieldKind Infer(PropertyInfo property)
    {
        // Nullable wrappers are removed first, so int? infers Number and bool? infers Boolean.
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (type == typeof(bool))
        {
            return WorkflowFieldKind.Boolean;
        }

        if (type.IsEnum)
        {
            return WorkflowFieldKind.Enum;
        }

        // Only these four numeric types count as numbers; float or short fall through to Text.
        if (type == typeof(int) || type == typeof(double) || type == typeof(decimal) || type == typeof(long))
        {
            return WorkflowFieldKind.Number;
        }

        if (type == typeof(TimeSpan))
        {
            return WorkflowFieldKind.Duration;
        }

        if (type == typeof(Guid))
        {
            // A Guid named TargetFormId becomes a FormPicker, and any other Guid becomes plain
            // Text.
            return property.Name.Contains("Form", StringComparison.OrdinalIgnoreCase) ? WorkflowFieldKind.FormPicker : WorkflowFieldKind.Text;
        }

        if (type != typeof(string))
        {
            return WorkflowFieldKind.Text;
        }

        // A string named CallbackUrl becomes Url, and other strings become Text.
        return property.Name.Contains("Url", StringComparison.OrdinalIgnoreCase) ? WorkflowFieldKind.Url : WorkflowFieldKind.Text;
    }

    /// <summary>
    /// Parses "value:Label|value:Label", using the value alone when the ':' is absent.
    /// </summary>
    private static IReadOnlyList<WorkflowEditorOption>? ParseOptions(string? options)
    {
        // Null or whitespace-only input returns null, so an enum property still receives its own
        // member names.
        if (string.IsNullOrWhiteSpace(options))
        {
            return null;
        }

        var parsed = new List<WorkflowEditorOption>();
        // Entries are trimmed and empty ones dropped, so "low:Low| |high" gives two options.
        parsed.AddRange(options.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair =>
            {
                var separator = pair.IndexOf(':', StringComparison.Ordinal);
                // Only the first colon splits, so "a:b:c" gives value "a" and label "b:c"; "x"
                // alone gives value and label "x".
                return separator < 0
                    ? new WorkflowEditorOption(pair, pair)
                    : new WorkflowEditorOption(pair[..separator], pair[(separator + 1)..]);
            }));

        return parsed.AsReadOnly();
    }

    /// <summary>
    /// Enum fields default to their own member names so selects render without hand-written options.
    /// </summary>
    private static IReadOnlyList<WorkflowEditorOption>? OptionsFromEnum(PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (!type.IsEnum)
        {
            return null;
        }

        var members = new List<WorkflowEditorOption>();
        // Each option uses the member name as both value and label, so it matches the enum
        // defaults ReadDefault emits.
        members.AddRange(Enum.GetNames(type).Select(name => new WorkflowEditorOption(name, name)));
        return members.AsReadOnly();
    }
}

/*
 * Builds editor schemas for registered widgets by reflecting over each widget's settings type and
 * turning its public read/write properties into field descriptions: label, kind, validation
 * limits, options, defaults and, for collections of complex items, nested item fields. The widget
 * list is projected once, on the first call to GetSchemas, and reused for the provider's lifetime.
 * A field's kind comes from WidgetFieldAttribute unless that says Auto; otherwise it is inferred
 * from the property's type and name. IsAvailableHere is evaluated on every call against the
 * caller's services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Plugins;

namespace Zenvavel.Framework.Web.Widgets;

public sealed class WidgetSchemaProvider
{
    private readonly Zenvavel.Framework.Core.Widgets.IWidgetRegistry _registry;

    private readonly Lazy<IReadOnlyList<WidgetEditorSchema>> _schemas;

    public WidgetSchemaProvider(Zenvavel.Framework.Core.Widgets.IWidgetRegistry registry)
    {
        _registry = registry;
        // ExecutionAndPublication runs the projection at most once even if several threads ask at
        // the same time. The registry contents are captured at that first call, so widgets
        // registered later do not appear.
        _schemas = new Lazy<IReadOnlyList<WidgetEditorSchema>>(() => [.. _registry.All.Select(Project)], LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<WidgetEditorSchema> GetSchemas() => _schemas.Value;

    public bool IsAvailableHere(WidgetEditorSchema schema, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(schema);

        // The schema is matched back to its descriptor by name, and that descriptor's component
        // type is passed on. If the name is no longer found, null is passed.
        return PluginOwnership.IsEnabledHere(_registry.Find(schema.Name)?.ComponentType, services);
    }

    private static WidgetEditorSchema Project(WidgetDescriptor descriptor)
    {
        // A fresh instance of the settings type supplies the default value of each field. Widgets
        // without a settings type get an empty field list. Projection starts at depth 0.
        IReadOnlyList<WidgetEditorField> schemaFields = descriptor.SettingsType is null ? [] : ProjectFields(descriptor.SettingsType, Activator.CreateInstance(descriptor.SettingsType), 0);
        return new WidgetEditorSchema(descriptor.Name, descriptor.DisplayName, descriptor.Category, descriptor.Icon, descriptor.RequiredPermission, schemaFields);
    }

    private static IReadOnlyList<WidgetEditorField> ProjectFields(Type type, object? defaults, int depth)
    {
        // The top level is depth 0 and nested repeaters are 1 and 2. At depth 3 the item field
        // list is empty.
        if (depth > 2)
        {
            return [];
        }

        List<(int Order, WidgetEditorField Field)> fields = [];
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // The editor must both read and assign a value, so read-only and write-only properties
            // are skipped.
            if (!property.CanRead || !property.CanWrite)
            {
                continue;
            }

            var attribute = property.GetCustomAttribute<WidgetFieldAttribute>();
            // Properties without an attribute get order 100. OrderBy is stable, so equal orders
            // keep reflection order. For example, Order 10 comes before unattributed fields and
            // Order 200 comes after them.
            fields.Add((attribute?.Order ?? 100, ProjectField(property, attribute, defaults, depth)));
        }

        List<WidgetEditorField> projectedFields = [];
        projectedFields.AddRange(fields.OrderBy(item => item.Order).Select(item => item.Field));
        return projectedFields;
    }

    private static WidgetEditorField ProjectField(PropertyInfo property, WidgetFieldAttribute? attribute, object? defaults, int depth)
    {
        var display = property.GetCustomAttribute<DisplayAttribute>();
        var range = property.GetCustomAttribute<RangeAttribute>();
        var length = property.GetCustomAttribute<StringLengthAttribute>();
        var pattern = property.GetCustomAttribute<RegularExpressionAttribute>()?.Pattern;
        // An explicit kind wins unless it is Auto, which falls through to inference.
        WidgetFieldKind kind = attribute?.Kind is { } configuredKind and not WidgetFieldKind.Auto
            ? configuredKind
            : Infer(property, pattern);
        // An explicit Options string takes precedence. Only when it is absent and the kind is
        // Select are the options read from a regex pattern such as ^(a|b)$.
        var options = ParseOptions(attribute?.Options) ?? (kind == WidgetFieldKind.Select ? OptionsFromPattern(pattern) : null);
        Type? repeaterItemType = kind == WidgetFieldKind.Repeater ? RepeaterItemType(property.PropertyType) : null;
        // Item defaults are built only for a concrete item type with a public parameterless
        // constructor. Otherwise the item fields carry no defaults.
        object? childDefaults = repeaterItemType is null || repeaterItemType.IsAbstract || repeaterItemType.GetConstructor(Type.EmptyTypes) is null ? null : Activator.CreateInstance(repeaterItemType);
        IReadOnlyList<WidgetEditorField>? itemFields = repeaterItemType is null ? null : ProjectFields(repeaterItemType, childDefaults, depth + 1);
        // Names and kinds are camel-cased, so MaxItems becomes "maxItems" and MediaSelect becomes
        // "mediaSelect". Range bounds become invariant doubles, and Rows, MinItems or MaxItems of
        // zero or less become null. Source is kept only for SocialNetworks fields with a non-blank
        // value, trimmed.
        return new WidgetEditorField(
            JsonNamingPolicy.CamelCase.ConvertName(property.Name),
            display?.Name ?? property.Name,
            JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()),
            property.GetCustomAttribute<RequiredAttribute>() is not null,
            range is not null ? Convert.ToDouble(range.Minimum, CultureInfo.InvariantCulture) : null,
            range is not null ? Convert.ToDouble(range.Maximum, CultureInfo.InvariantCulture) : null,
            length?.MaximumLength,
            attribute?.Rows is > 0 ? attribute.Rows : null,
            options,
            defaults is null ? null : property.GetValue(defaults),
            itemFields,
            attribute?.ItemLabel,
            attribute?.AddLabel,
            attribute?.ItemTitleField is null ? null : JsonNamingPolicy.CamelCase.ConvertName(attribute.ItemTitleField),
            attribute?.MinItems is > 0 ? attribute.MinItems : null,
            attribute?.MaxItems is > 0 ? attribute.MaxItems : null,
            kind == WidgetFieldKind.SocialNetworks && !string.IsNullOrWhiteSpace(attribute?.Source) ? attribute.Source.Trim() : null);
    }

    private static WidgetFieldKind Infer(PropertyInfo property, string? pattern)
    {
        // Nullable wrappers are removed first, so int? is treated like int and maps to Number.
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (type == typeof(bool))
        {
            return WidgetFieldKind.Boolean;
        }

        if (type == typeof(int) || type == typeof(double) || type == typeof(decimal))
        {
            return WidgetFieldKind.Number;
        }

        // Checks run in order, so a Guid property named "MediaMenuId" becomes MediaSelect. A Guid
        // matching none of the three names falls back to Text.
        if (type == typeof(Guid))
        {
            return property.Name.Contains("Media", StringComparison.OrdinalIgnoreCase) ? WidgetFieldKind.MediaSelect
                : property.Name.Contains("Menu", StringComparison.OrdinalIgnoreCase) ? WidgetFieldKind.MenuSelect
                : property.Name.Contains("Form", StringComparison.OrdinalIgnoreCase) ? WidgetFieldKind.FormSelect
                : WidgetFieldKind.Text;
        }

        // Covers any Guid collection, such as List<Guid> or Guid[]. It is checked before the
        // repeater rule.
        if (typeof(IEnumerable<Guid>).IsAssignableFrom(type))
        {
            return WidgetFieldKind.PageSelectMany;
        }

        // Collections whose item type is a class or other non-scalar become repeaters. Collections
        // of scalars fall through to Text.
        if (type != typeof(string) && RepeaterItemType(type) is not null)
        {
            return WidgetFieldKind.Repeater;
        }

        // Remaining non-string types, such as enums, long or DateTime, are edited as plain text.
        if (type != typeof(string))
        {
            return WidgetFieldKind.Text;
        }

        // A string constrained to a fixed alternation like ^(left|right)$ becomes a dropdown.
        if (OptionsFromPattern(pattern) is not null)
        {
            return WidgetFieldKind.Select;
        }

        // The Html suffix check is case-sensitive, while Url is matched anywhere, ignoring case.
        // So "BodyHtml" becomes RichText and "imageURL" becomes Url.
        return property.Name.EndsWith("Html", StringComparison.Ordinal) ? WidgetFieldKind.RichText
            : property.Name.Contains("Url", StringComparison.OrdinalIgnoreCase) ? WidgetFieldKind.Url
            : WidgetFieldKind.Text;
    }

    private static Type? RepeaterItemType(Type type)
    {
        if (type == typeof(string))
        {
            return null;
        }

        // Arrays use their element type. For other types, the type itself is appended to its
        // interfaces because GetInterfaces does not return the type itself, so a property typed as
        // IEnumerable<T> still matches.
        Type? element = type.IsArray ? type.GetElementType()
            : type.GetInterfaces().Append(type).FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        // typeof(void) stands in for a missing element because Nullable.GetUnderlyingType throws
        // on null. It yields null for void, so the element stays null.
        element = Nullable.GetUnderlyingType(element ?? typeof(void)) ?? element;
        // Scalar items (strings, primitives, enums, decimal, Guid) do not count as repeater items.
        return element is null || element == typeof(string) || element.IsPrimitive || element.IsEnum || element == typeof(decimal) || element == typeof(Guid)
            ? null
            : element;
    }

    private static IReadOnlyList<WidgetEditorOption>? ParseOptions(string? options)
    {
        if (string.IsNullOrWhiteSpace(options))
        {
            return null;
        }

        List<WidgetEditorOption> parsed = [];
        // "small:Small|large" yields ("small", "Small") and ("large", "large"). Only the first
        // colon splits, so "a:b:c" gives "a" and "b:c". Trimming applies to whole entries, not to
        // the text on either side of the colon.
        parsed.AddRange(options
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair =>
            {
                int separator = pair.IndexOf(':', StringComparison.Ordinal);
                return separator >= 0 ? new WidgetEditorOption(pair[..separator], pair[(separator + 1)..]) : new WidgetEditorOption(pair, pair);
            }));
        return parsed;
    }

    private static IReadOnlyList<WidgetEditorOption>? OptionsFromPattern(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return null;
        }

        // Only a pattern that is exactly ^( … )$, containing letters, digits, underscores, hyphens
        // and pipes, is accepted. Anything else, such as spaces, dots or nested groups, returns
        // null.
        Match match = Regex.Match(pattern, @"^\^\(([A-Za-z0-9_|\-]+)\)\$$", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        List<WidgetEditorOption> options = [];
        // "^(left|center)$" yields two options whose two values are identical.
        options.AddRange(match.Groups[1].Value.Split('|').Select(value => new WidgetEditorOption(value, value)));
        return options;
    }
}

/*
 * Builds an editing form for a settings class by reflection. For creates a default instance and
 * walks its public, non-indexed properties that have public getters and setters, turning each into
 * a SettingsField. SettingsFieldAttribute supplies the kind, group, order and flags, and
 * DisplayAttribute supplies the label, prompt and description. KindName picks the input kind,
 * DefaultText renders the default value, and EnumChoices lists enum options. The fields are then
 * sorted by Order and hashed into a short revision, so a client can tell when the form's shape has
 * changed.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>
/// The form a settings document is edited with, derived from its public properties. <see cref="Revision"/>
/// changes whenever the fields change shape.
/// </summary>
public sealed record SettingsSchema(string Revision, IReadOnlyList<SettingsField> Fields)
{
    /// <summary>Builds the schema of <paramref name="settingsType"/> from its read/write properties.</summary>
    public static SettingsSchema For(Type settingsType)
    {
        ArgumentNullException.ThrowIfNull(settingsType);

        // The type needs a public parameterless constructor, because Activator.CreateInstance
        // throws without one; the defaults are read from this fresh instance.
        object defaults = Activator.CreateInstance(settingsType)!;
        var fields = new List<SettingsField>();
        foreach (PropertyInfo property in EditableProperties(settingsType))
        {
            var field = property.GetCustomAttribute<SettingsFieldAttribute>();
            var display = property.GetCustomAttribute<DisplayAttribute>();
            Type valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Sensitive properties get no default, so their values are never exposed through the
            // schema.
            object? defaultValue = field?.Sensitive == true ? null : property.GetValue(defaults);

            fields.Add(new SettingsField
            {
                Name = JsonNamingPolicy.CamelCase.ConvertName(property.Name),
                Label = display?.GetName() ?? property.Name,
                Kind = KindName(field?.Kind ?? SettingsFieldKind.Auto, valueType),
                Group = field?.Group,
                Order = field?.Order ?? 0,
                Required = property.IsDefined(typeof(RequiredAttribute)),
                ReadOnly = field?.ReadOnly ?? false,
                Sensitive = field?.Sensitive ?? false,
                MaxLength = property.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength
                    ?? property.GetCustomAttribute<MaxLengthAttribute>()?.Length,
                Placeholder = display?.GetPrompt(),
                Help = field?.Help ?? display?.GetDescription(),
                Default = DefaultText(defaultValue),
                Options = valueType.IsEnum ? EnumChoices(valueType) : null
            });
        }

        // OrderBy is a stable sort, so fields with equal Order keep the order GetProperties
        // returned them in.
        fields = [.. fields.OrderBy(item => item.Order)];
        return new SettingsSchema(RevisionOf(fields), fields);
    }

    /// <summary>Public instance properties with a public getter and setter.</summary>
    internal static IEnumerable<PropertyInfo> EditableProperties(Type settingsType) =>
        settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite
                && property.GetMethod!.IsPublic && property.SetMethod!.IsPublic
                && property.GetIndexParameters().Length == 0);

    private static string KindName(SettingsFieldKind kind, Type valueType)
    {
        // An enum property left on Auto becomes "choice", and so does any property marked Select;
        // options are filled only for enum types.
        if (kind == SettingsFieldKind.Select || (kind == SettingsFieldKind.Auto && valueType.IsEnum))
        {
            return "choice";
        }

        if (kind != SettingsFieldKind.Auto)
        {
            // An explicit kind is camel-cased, so NameList gives "nameList" and DateTime gives
            // "dateTime".
            return JsonNamingPolicy.CamelCase.ConvertName(kind.ToString());
        }

        // The bool test must come before the IsPrimitive test, because bool is primitive and would
        // otherwise become "number". For example, List<string> gives "nameList", while types that
        // match no case fall back to "text".
        return valueType switch
        {
            _ when valueType == typeof(bool) => "toggle",
            _ when valueType == typeof(DateTime) || valueType == typeof(DateTimeOffset) => "dateTime",
            _ when valueType == typeof(string) => "text",
            _ when valueType.IsPrimitive || valueType == typeof(decimal) => "number",
            _ when typeof(IEnumerable<string>).IsAssignableFrom(valueType) => "nameList",
            _ => "text"
        };
    }

    /// <summary>
    /// Collections have no default text. Bools are written in lower case, because Convert.ToString
    /// would give "True". Invariant culture keeps 1.5 as "1.5" whatever the server locale.
    /// </summary>
    private static string? DefaultText(object? value) => value switch
    {
        null or (IEnumerable and not string) => null,
        bool flag => flag ? "true" : "false",
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// An enum's public static fields are its members; each choice's value is the member name, and
    /// its label comes from DisplayAttribute when one is present.
    /// </summary>
    private static IReadOnlyList<SettingsChoice> EnumChoices(Type enumType) =>
        [.. enumType.GetFields(BindingFlags.Public | BindingFlags.Static).Select(member =>
            new SettingsChoice(member.Name, member.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? member.Name))];

    private static string RevisionOf(IEnumerable<SettingsField> fields)
    {
        var shape = new StringBuilder();
        foreach (SettingsField field in fields)
        {
            // Only name, kind, read-only flag and option values go into the shape. A field then
            // reads like "siteName:text:False:;", so label, help, order and default changes leave
            // the revision alone.
            shape.Append(field.Name).Append(':').Append(field.Kind).Append(':').Append(field.ReadOnly)
                .Append(':').Append(string.Join(",", field.Options?.Select(option => option.Value) ?? [])).Append(';');
        }

        // The revision is the first 16 hex characters, which is 64 bits of the SHA-256 digest.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(shape.ToString())))[..16];
    }
}

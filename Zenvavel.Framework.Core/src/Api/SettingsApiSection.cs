/*
 * Exposes a settings document over the API by reflecting over its editable properties. ReadAsync
 * loads the stored document into a dictionary keyed by camelCase property name. WriteAsync loads
 * the document again, overwrites only the properties the payload names, validates the merged
 * document and saves it. Subclasses supply Descriptor and may override Actions and ExecuteAsync.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Api;

/// <summary>
/// A settings section over the settings document <typeparamref name="TOptions"/>, read and stored through
/// <see cref="ISettingsService"/>. Read-only and sensitive fields are never written from a payload, and
/// sensitive values are never read out.
/// </summary>
public abstract class SettingsApiSection<TOptions> : IApiSettingsSection
    where TOptions : class, ISettings, new()
{
    /// <summary>Enum values travel by name, matching the choice values of the schema.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The schema is built on first use and kept for each closed TOptions type, because reflecting
    /// over the same type gives the same form every time.
    /// </summary>
    private static readonly Lazy<SettingsSchema> SchemaOfOptions = new(() => SettingsSchema.For(typeof(TOptions)));

    public abstract ApiSettingsSectionDescriptor Descriptor { get; }

    public SettingsSchema Schema => SchemaOfOptions.Value;

    public virtual IReadOnlyList<SettingsActionDescriptor> Actions { get; } = [];

    public virtual async ValueTask<object> ReadAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        TOptions current = await services.GetRequiredService<ISettingsService>().GetAsync<TOptions>(cancellationToken).ConfigureAwait(false);

        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (PropertyInfo property in SettingsSchema.EditableProperties(typeof(TOptions)))
        {
            // A sensitive field is skipped, so its key is absent from the result rather than
            // present with a null value.
            if (property.GetCustomAttribute<SettingsFieldAttribute>()?.Sensitive != true)
            {
                object? value = property.GetValue(current);
                // The Web defaults use camelCase, so a property SiteTitle is read out as
                // siteTitle, and WriteAsync matches it back case-insensitively.
                values[JsonOptions.PropertyNamingPolicy!.ConvertName(property.Name)] = value is Enum choice ? choice.ToString() : value;
            }
        }

        return values;
    }

    public virtual async ValueTask<Result> WriteAsync(IServiceProvider services, JsonElement payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        // A null, an array or any other non-object payload fails here, before the settings are
        // loaded.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return Result.Failure(new Error("settings.payload_invalid", "بدنهٔ درخواست باید یک شیء JSON باشد."));
        }

        ISettingsService settings = services.GetRequiredService<ISettingsService>();
        // Starting from the stored document makes the write a partial update: fields missing from
        // the payload keep their stored values.
        TOptions current = await settings.GetAsync<TOptions>(cancellationToken).ConfigureAwait(false);

        foreach (PropertyInfo property in SettingsSchema.EditableProperties(typeof(TOptions)))
        {
            SettingsFieldAttribute? field = property.GetCustomAttribute<SettingsFieldAttribute>();
            // A property without SettingsFieldAttribute counts as writable, and the payload is
            // searched by the C# property name.
            if (field is { ReadOnly: true } or { Sensitive: true } || !TryFind(payload, property.Name, out JsonElement value))
            {
                continue;
            }

            try
            {
                // Only JsonException becomes a failure, and other exceptions from deserialization
                // or SetValue propagate. Returning here skips validation and SaveAsync, so fields
                // already set in this loop are not saved by this call.
                property.SetValue(current, value.Deserialize(property.PropertyType, JsonOptions));
            }
            catch (JsonException)
            {
                return Result.Failure(new Error("settings.value_invalid", $"مقدار «{property.Name}» معتبر نیست."));
            }
        }

        // Validation covers the whole merged document, so an untouched stored value can still fail
        // it. Every message is joined with spaces into one error.
        var violations = current.Validate();
        if (violations.Count > 0)
        {
            return Result.Failure(new Error("settings.invalid", string.Join(" ", violations.Select(violation => violation.ErrorMessage))));
        }

        // The service's own result is returned unchanged, whether it succeeds or fails.
        return await settings.SaveAsync(current, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Refuses every action; sections with actions override this and fall back to it for unknown ids.</summary>
    public virtual ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services, string actionId, JsonElement input, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Result.Failure<SettingsActionResult>(
            new Error("settings.action_unknown", $"عملیات «{actionId}» در این بخش تنظیمات وجود ندارد.")));

    /// <summary>
    /// A linear scan returns the first property whose name matches case-insensitively, so with
    /// duplicate keys the first one wins; for example, the key siteTitle matches the property
    /// SiteTitle.
    /// </summary>
    private static bool TryFind(JsonElement payload, string name, out JsonElement value)
    {
        foreach (JsonProperty property in payload.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}

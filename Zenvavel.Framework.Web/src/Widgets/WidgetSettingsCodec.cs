/*
 * Converts widget settings between raw JSON and typed settings objects. Deserialize caches typed
 * instances in memory, keyed by widget name and a SHA-256 hash of the raw JSON. NormalizeAsync
 * runs the save pipeline: look up the widget, optionally check its permission, deserialize,
 * validate the whole object graph with DataAnnotations, run an optional settings processor, then
 * serialize back to JSON. Lookup, permission, parse and validation problems come back as failed
 * Results rather than exceptions. GetCacheTags combines a per-widget tag with any tags the
 * settings object supplies.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Framework.Web.Widgets;

public sealed class WidgetSettingsCodec
{
    /// <summary>
    /// The root is depth 0, and objects more than four levels below it are not validated.
    /// </summary>
    private const int MaximumValidationDepth = 4;

    /// <summary>
    /// Applied separately to every collection met during validation.
    /// </summary>
    private const int MaximumValidationItems = 200;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Zenvavel.Framework.Core.Widgets.IWidgetRegistry _registry;

    private readonly IMemoryCache _memoryCache;

    private readonly IServiceProvider _services;

    private readonly IPermissionChecker _permissionChecker;
    public WidgetSettingsCodec(Zenvavel.Framework.Core.Widgets.IWidgetRegistry registry, IMemoryCache memoryCache, IServiceProvider services, IPermissionChecker permissionChecker)
    {
        _registry = registry;
        _memoryCache = memoryCache;
        _services = services;
        _permissionChecker = permissionChecker;
    }

    public WidgetDescriptor? Find(string widgetName) => _registry.Find(widgetName);

    public object Deserialize(WidgetDescriptor descriptor, JsonElement settings)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (descriptor.SettingsType is null)
        {
            // The clone lets the returned element outlive the JsonDocument that produced it.
            return settings.Clone();
        }

        // Missing or null settings are read as "{}", producing an instance with default values.
        var raw = settings.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "{}" : settings.GetRawText();
        // The key hashes the exact raw text, so whitespace or property order differences create
        // separate entries. Identical JSON for the same widget returns the same cached instance
        // while the entry lives.
        return _memoryCache.GetOrCreate($"zenvavel:widget-settings:{descriptor.Name}:{Hash(raw)}", entry =>
        {
            entry.SlidingExpiration = TimeSpan.FromMinutes(20);
            return JsonSerializer.Deserialize(raw, descriptor.SettingsType, JsonOptions) ?? Activator.CreateInstance(descriptor.SettingsType)
                ?? throw new JsonException($"Cannot construct settings for widget '{descriptor.Name}'.");
        })!;
    }

    public async Task<Result<JsonElement>> NormalizeAsync(string widgetName, JsonElement settings, bool enforcePermission, CancellationToken cancellationToken = default)
    {
        var descriptor = _registry.Find(widgetName);
        if (descriptor is null)
        {
            return Result.Failure<JsonElement>(new Error("page_builder.widget_unknown", $"ویجت «{widgetName}» ثبت نشده است."));
        }

        // An empty or null RequiredPermission means no check, and passing false for
        // enforcePermission skips the check entirely.
        if (enforcePermission && descriptor.RequiredPermission is { Length: > 0 } permission && !await _permissionChecker.IsGrantedAsync(permission, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<JsonElement>(new Error("page_builder.widget_forbidden", $"مجوز استفاده از ویجت «{descriptor.DisplayName}» را ندارید."));
        }

        object typed;
        try
        {
            // Only JsonException becomes a failed Result; other exceptions propagate.
            typed = Deserialize(descriptor, settings);
        }
        catch (JsonException)
        {
            return Result.Failure<JsonElement>(new Error("page_builder.settings_invalid", $"تنظیمات ویجت «{descriptor.DisplayName}» معتبر نیست."));
        }

        List<ValidationResult> validationResults = [];
        if (!TryValidateObjectGraph(typed, validationResults))
        {
            var message = string.Join("؛ ", validationResults.Select(item => item.ErrorMessage));
            return Result.Failure<JsonElement>(new Error("page_builder.settings_invalid", message));
        }

        if (descriptor.SettingsProcessorType is not null)
        {
            // The processor is resolved from the codec's own provider. A missing registration
            // throws instead of returning a failure.
            var processor = _services.GetService(descriptor.SettingsProcessorType) as IWidgetSettingsProcessor
                ?? throw new InvalidOperationException($"Widget settings processor '{descriptor.SettingsProcessorType}' is not registered.");
            typed = await processor.NormalizeAsync(typed, cancellationToken).ConfigureAwait(false);
        }

        // Serializing with the declared settings type writes that type's properties. Without a
        // settings type, the runtime type of the cloned element is used.
        return Result.Success(JsonSerializer.SerializeToElement(typed, descriptor.SettingsType ?? typed.GetType(), JsonOptions));
    }

    public IReadOnlyList<string> GetCacheTags(WidgetDescriptor descriptor, object settings)
    {
        // The ordinal set removes duplicate tags, and the widget-type tag is always present.
        HashSet<string> tags = new(StringComparer.Ordinal) { $"widget-type:{descriptor.Name}" };
        if (settings is IWidgetCacheTags provider)
        {
            tags.UnionWith(provider.GetCacheTags().Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return [.. tags];
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Walks the graph depth-first with an explicit stack. The reference-equality visited set
    /// validates each instance at most once and stops cycles. It returns true only if the results
    /// list is empty, so any entries already in the list count as failures.
    /// </summary>
    private static bool TryValidateObjectGraph(object root, List<ValidationResult> results)
    {
        Stack<(object Instance, int Depth)> pending = [];
        HashSet<object> visited = new(ReferenceEqualityComparer.Instance);
        pending.Push((root, 0));
        while (pending.TryPop(out var current))
        {
            // An object pushed at depth 5 is popped but not validated.
            if (current.Depth > MaximumValidationDepth || !visited.Add(current.Instance))
            {
                continue;
            }

            // validateAllProperties checks every validation attribute, not only Required.
            Validator.TryValidateObject(current.Instance, new ValidationContext(current.Instance), results, validateAllProperties: true);
            foreach (PropertyInfo property in current.Instance.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue would need index arguments.
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var value = property.GetValue(current.Instance);
                // Strings and structs are not descended into, so attributes inside struct values
                // are not checked.
                if (value is null || value is string || value.GetType().IsValueType)
                {
                    continue;
                }

                if (value is IEnumerable enumerable)
                {
                    int counted = 0;
                    foreach (var item in enumerable)
                    {
                        // The 201st item adds one result and stops that collection. The first 200
                        // items remain queued.
                        if (++counted > MaximumValidationItems)
                        {
                            results.Add(new ValidationResult("تعداد ردیف\u200cهای یک فهرست نمی\u200cتواند از ۲۰۰ بیشتر باشد."));
                            break;
                        }

                        if (item is not null && item is not string && !item.GetType().IsValueType)
                        {
                            pending.Push((item, current.Depth + 1));
                        }
                    }
                }
                else if (value.GetType().Namespace?.StartsWith("System", StringComparison.Ordinal) != true)
                {
                    pending.Push((value, current.Depth + 1));
                }
            }
        }

        return results.Count == 0;
    }
}

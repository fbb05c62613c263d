using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>
/// A run's variables: one JSON object addressed by dotted paths (<c>form.mobile</c>), with the
/// set of paths marked sensitive. A mark is one-way: it survives <see cref="Set"/> and
/// <see cref="Remove"/>.
/// </summary>
public sealed class WorkflowVariables
{
    public const string RedactedValue = "***";

    private readonly JsonObject _root;
    private readonly HashSet<string> _sensitive;

    public WorkflowVariables()
        : this(new JsonObject(), null)
    {
    }

    public WorkflowVariables(JsonObject root, IEnumerable<string>? sensitiveNames = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _sensitive = new HashSet<string>(sensitiveNames ?? [], StringComparer.Ordinal);
    }

    /// <summary>The variables in stored JSON; blank or non-object JSON gives an empty set.</summary>
    public static WorkflowVariables Parse(string? json, IEnumerable<string>? sensitiveNames = null)
    {
        JsonObject? root = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                root = JsonNode.Parse(json) as JsonObject;
            }
            catch (JsonException)
            {
            }
        }
        return new WorkflowVariables(root ?? new JsonObject(), sensitiveNames);
    }

    public IReadOnlyCollection<string> SensitiveNames => _sensitive;

    /// <summary>The node at a path, or null when any part of it is missing.</summary>
    public JsonNode? Get(string? path)
    {
        if (!TrySplit(path, out var segments))
        {
            return null;
        }
        JsonNode? node = _root;
        foreach (var segment in segments)
        {
            node = node is JsonObject current && current.TryGetPropertyValue(segment, out var child) ? child : null;
            if (node is null)
            {
                return null;
            }
        }
        return node;
    }

    /// <summary>A text value as is; anything else (number, boolean, object, array) as its JSON text.</summary>
    public string? GetString(string? path) => Get(path) switch
    {
        null => null,
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        var node => node.ToJsonString(),
    };

    public Guid? GetGuid(string? path) => Guid.TryParse(GetString(path), out var value) ? value : null;

    /// <summary>Writes a value, creating the objects on the way; a node owned elsewhere is copied.</summary>
    public void Set(string path, JsonNode? value)
    {
        if (!TrySplit(path, out var segments))
        {
            throw new ArgumentException($"'{path}' is not a variable path.", nameof(path));
        }
        var container = _root;
        foreach (var segment in segments[..^1])
        {
            if (container[segment] is not JsonObject next)
            {
                next = new JsonObject();
                container[segment] = next;
            }
            container = next;
        }
        container[segments[^1]] = value?.Parent is null ? value : value.DeepClone();
    }

    public void SetObject(string path, JsonObject value) => Set(path, value);

    /// <summary>Writes a value and marks its path sensitive.</summary>
    public void SetSensitive(string path, JsonNode? value)
    {
        Set(path, value);
        MarkSensitive(path);
    }

    public void MarkSensitive(string path)
    {
        if (!TrySplit(path, out var segments))
        {
            throw new ArgumentException($"'{path}' is not a variable path.", nameof(path));
        }
        _sensitive.Add(string.Join('.', segments));
    }

    /// <summary>Removes the value at a path; the sensitive mark stays. A missing or blank path is ignored.</summary>
    public void Remove(string? path)
    {
        if (!TrySplit(path, out var segments))
        {
            return;
        }
        var parent = segments.Length == 1 ? _root : Get(string.Join('.', segments[..^1])) as JsonObject;
        parent?.Remove(segments[^1]);
    }

    public string ToJson() => _root.ToJsonString();

    /// <summary>A copy with every sensitive value replaced by <see cref="RedactedValue"/>.</summary>
    public JsonObject ToRedactedJson()
    {
        var copy = (JsonObject)_root.DeepClone();
        var redacted = new WorkflowVariables(copy);
        foreach (var name in _sensitive)
        {
            if (redacted.Get(name) is not null)
            {
                redacted.Set(name, RedactedValue);
            }
        }
        return copy;
    }

    private static bool TrySplit(string? path, out string[] segments)
    {
        segments = string.IsNullOrWhiteSpace(path) ? [] : path.Trim().Split('.');
        return segments.Length > 0 && segments.All(segment => segment.Length > 0 && segment.Trim().Length == segment.Length);
    }
}

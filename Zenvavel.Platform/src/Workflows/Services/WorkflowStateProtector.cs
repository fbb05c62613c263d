using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Workflows;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// Workflow state protection built on ASP.NET Core <b>Data Protection</b> (<c>IDataProtector</c>).
/// A secret variable is stored as an <b>encryption envelope</b>: the original value is serialised
/// and encrypted, and the ciphertext takes its place under a reserved marker.
///
/// <para>Because it is a wrapper <i>around</i> the plaintext rather than a mutation <i>of</i> it,
/// protection and revelation are inverse operations over the whole document.</para>
/// </summary>
internal sealed class WorkflowStateProtector : IWorkflowStateProtector
{
    /// <summary>The reserved property that marks an object as an encrypted envelope.</summary>
    private const string EnvelopeProperty = "__enc";

    private readonly IDataProtector _protector;
    private readonly ILogger<WorkflowStateProtector> _logger;

    public WorkflowStateProtector(IDataProtectionProvider provider, ILogger<WorkflowStateProtector> logger)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // The purpose string isolates this key space; changing it leaves every stored envelope
        // undecryptable, so reads would drop those values.
        _protector = provider.CreateProtector("Zenvavel.Workflows.RunState.v1");
        _logger = logger;
    }

    /// <inheritdoc />
    public string? Protect(string? variablesJson, IReadOnlyCollection<string> sensitiveNames)
    {
        if (sensitiveNames.Count == 0 || string.IsNullOrWhiteSpace(variablesJson))
        {
            return variablesJson;
        }

        JsonObject? document = Parse(variablesJson);
        if (document is null)
        {
            // Not a JSON object: nothing to protect.
            return variablesJson;
        }

        var changed = false;
        foreach (var name in sensitiveNames)
        {
            foreach (var (container, key) in Locate(document, name))
            {
                JsonNode? value = container[key];
                // Skipping existing envelopes makes protection idempotent: protecting a saved
                // document twice never double-wraps a value. A JSON null stays as it is.
                if (value is null || IsEnvelope(value))
                {
                    continue;
                }

                // The envelope carries the whole value — including structured ones — so that
                // revelation restores it exactly.
                container[key] = new JsonObject
                {
                    [EnvelopeProperty] = _protector.Protect(value.ToJsonString()),
                };
                changed = true;
            }
        }

        // Returning the input string when nothing was wrapped keeps the caller's original
        // formatting instead of a re-serialised copy.
        return changed ? document.ToJsonString() : variablesJson;
    }

    /// <inheritdoc />
    public string? Unprotect(string? variablesJson)
    {
        // A cheap ordinal scan skips parsing for documents that cannot hold an envelope; a match
        // may be a false positive, which parsing then sorts out.
        if (string.IsNullOrWhiteSpace(variablesJson) || !variablesJson.Contains(EnvelopeProperty, StringComparison.Ordinal))
        {
            return variablesJson;
        }

        JsonObject? document = Parse(variablesJson);
        if (document is null)
        {
            return variablesJson;
        }

        return UnprotectObject(document) ? document.ToJsonString() : variablesJson;
    }

    private bool UnprotectObject(JsonObject node)
    {
        var changed = false;
        // The snapshot is needed because replacing an envelope assigns into the object being
        // walked, which would otherwise invalidate the enumerator.
        foreach (var pair in node.ToArray())
        {
            switch (pair.Value)
            {
                case JsonObject obj when IsEnvelope(obj):
                {
                    node[pair.Key] = Decrypt(obj, pair.Key);
                    changed = true;
                    break;
                }

                case JsonObject obj:
                    changed |= UnprotectObject(obj);
                    break;

                case JsonArray array:
                {
                    // Only objects inside arrays are searched; an envelope sitting directly as an
                    // array element is left as is, since there is no key to write the result back
                    // under.
                    foreach (var element in array)
                    {
                        if (element is JsonObject child)
                        {
                            changed |= UnprotectObject(child);
                        }
                    }

                    break;
                }
            }
        }

        return changed;
    }

    private JsonNode? Decrypt(JsonObject envelope, string name)
    {
        var wire = envelope[EnvelopeProperty]?.GetValue<string>();
        // A missing or empty ciphertext reveals as null rather than throwing.
        if (string.IsNullOrEmpty(wire))
        {
            return null;
        }

        try
        {
            // The decrypted text is parsed back into a node, so a wrapped number, object or array
            // comes back with its original type.
            return JsonNode.Parse(_protector.Unprotect(wire));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // A rotated-away key or a corrupted envelope must not fail the read — drop the value.
            _logger.LogWarning(ex, "A protected workflow variable ({Variable}) could not be decrypted and was dropped.", name);
            return null;
        }
    }

    /// <summary>An envelope is exactly <c>{ "__enc": "…" }</c>.</summary>
    private static bool IsEnvelope(JsonNode node) =>
        node is JsonObject obj && obj.Count == 1 && obj.ContainsKey(EnvelopeProperty);

    /// <summary>Parses a loose JSON document into its one legal shape, an object; anything else yields <c>null</c>.</summary>
    private static JsonObject? Parse(string json)
    {
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every <b>(container, leaf key)</b> a dotted name addresses. Path comparison ignores case,
    /// so a name resolves whatever casing authored the document.
    /// </summary>
    private static IEnumerable<(JsonObject Container, string Key)> Locate(JsonObject root, string name)
    {
        // Dots separate path levels, so "a.b" addresses key "b" inside object "a"; empty and
        // padded segments are dropped, so "a..b " resolves the same.
        var segments = name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0)
        {
            yield break;
        }

        var container = root;
        // Every segment except the last must resolve to an object; a missing level or an array
        // stops the walk with no match.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            JsonObject? next = Descend(container, segments[i]);
            if (next is null)
            {
                yield break;
            }

            container = next;
        }

        // The leaf may match several keys differing only in case, such as "Token" and "token"; all
        // of them are protected, unlike intermediate levels.
        foreach (var key in MatchingKeys(container, segments[^1]))
        {
            yield return (container, key);
        }
    }

    private static JsonObject? Descend(JsonObject container, string segment)
    {
        // An exact key wins outright, even when other keys match the segment ignoring case.
        if (container[segment] is JsonObject exact)
        {
            return exact;
        }

        // Case-insensitive fallback. An exact match is taken whole, and a case-folding collision
        // at one level yields no match rather than a guess.
        JsonObject? match = null;
        foreach (var pair in container)
        {
            if (pair.Value is JsonObject obj && string.Equals(pair.Key, segment, StringComparison.OrdinalIgnoreCase))
            {
                if (match is not null)
                {
                    return null;
                }

                match = obj;
            }
        }

        return match;
    }

    private static List<string> MatchingKeys(JsonObject container, string leaf)
    {
        var hits = new List<string>(1);
        foreach (var pair in container)
        {
            if (string.Equals(pair.Key, leaf, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(pair.Key);
            }
        }

        return hits;
    }
}

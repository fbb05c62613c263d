/*
 * Validates and indexes guide topics from every provider at construction. Each topic key is
 * canonicalized. Topics with a null entry, an invalid key or a blank title are dropped, and the
 * invalid-key and blank-title cases are logged as warnings. Topics are stored under their audience
 * and canonical key, so a later provider's topic overwrites an earlier one with the same pair. The
 * sorted All list then feeds both the frozen key lookup and the per-audience arrays.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Infrastructure.Guides;

/// <summary>Registration-time index of discoverable guide topics.</summary>
/// <remarks>
/// The registry is frozen after construction. A later topic with the same audience and key replaces
/// an earlier one.
/// </remarks>
public sealed class GuideTopicCatalog : IGuideTopicCatalog
{
    private readonly FrozenDictionary<(GuideAudience Audience, string Key), GuideTopic> _byKey;
    private readonly FrozenDictionary<GuideAudience, GuideTopic[]> _byAudience;

    public GuideTopicCatalog(
        IEnumerable<IGuideTopicProvider> providers,
        ILogger<GuideTopicCatalog> logger)
    {
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(logger);

        var byKey = new Dictionary<(GuideAudience Audience, string Key), GuideTopic>();

        foreach (var provider in providers)
        {
            foreach (var topic in provider.GetTopics())
            {
                // Null topics are skipped without a warning.
                if (topic is null)
                    continue;

                // A null result means the key is not a valid dotted key.
                var key = GuideTopicKey.Canonicalize(topic.Key);

                if (key is null)
                {
                    logger.LogWarning(
                        "Guide topic '{Key}' declared by {Provider} is not a valid dotted key and was ignored.",
                        topic.Key, provider.GetType().Name);

                    continue;
                }

                if (string.IsNullOrWhiteSpace(topic.Title))
                {
                    logger.LogWarning(
                        "Guide topic '{Key}' has no title and was ignored.",
                        key);

                    continue;
                }

                // The stored copy carries the canonical key, so Find matches on the canonical
                // form.
                byKey[(topic.Audience, key)] = topic with { Key = key };
            }
        }

        // All is sorted by audience and then by ordinal key, independent of provider order.
        All = [.. byKey.Values
            .OrderBy(static topic => topic.Audience)
            .ThenBy(static topic => topic.Key, StringComparer.Ordinal)];

        _byKey = byKey.ToFrozenDictionary();
        // The per-audience arrays are built from All, so each keeps that key order.
        _byAudience = All.GroupBy(static topic => topic.Audience)
                         .ToFrozenDictionary(static group => group.Key, static group => group.ToArray());
    }

    /// <inheritdoc />
    public IReadOnlyList<GuideTopic> All { get; }

    /// <inheritdoc />
    public GuideTopic? Find(GuideAudience audience, string key)
    {
        // The key is not canonicalized here, so a caller must pass the canonical form. A null key
        // returns null.
        return key is not null && _byKey.TryGetValue((audience, key), out var topic)
            ? topic
            : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<GuideTopic> ForAudience(GuideAudience audience)
    {
        // An audience with no topics gets an empty list rather than null.
        return _byAudience.TryGetValue(audience, out var topics)
            ? topics
            : [];
    }
}

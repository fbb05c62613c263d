/*
 * Builds the schema.org type list once, at construction: the platform types come first, then each
 * provider's types in the order they are enumerated. Blank values and values already present are
 * dropped, so when a value repeats, the first entry to use it is the one kept. The finished list
 * backs All, and a set of the accepted values backs Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Web.Seo;

/// <summary>
/// Built-in <see cref="ISeoSchemaTypeCatalog"/>: the platform's schema.org types first,
/// then any contributed by registered providers, skipping blank and duplicate values.
/// </summary>
internal sealed class SeoSchemaTypeCatalog : ISeoSchemaTypeCatalog
{
    private static readonly SeoSchemaType[] PlatformTypes =
    [
        new("WebPage", "WebPage"),
        new("Article", "Article"),
        new("BlogPosting", "BlogPosting"),
        new("NewsArticle", "NewsArticle"),
        new("TechArticle", "TechArticle"),
        new("CollectionPage", "CollectionPage")
    ];

    public SeoSchemaTypeCatalog(System.Collections.Generic.IEnumerable<ISeoSchemaTypeProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var all = new System.Collections.Generic.List<SeoSchemaType>(PlatformTypes);
        // The comparison is ordinal and case-sensitive, so "article" from a provider is added
        // alongside "Article" rather than dropped.
        var values = new System.Collections.Generic.HashSet<string>(
            PlatformTypes.Select(type => type.Value), System.StringComparer.Ordinal);

        foreach (var type in providers.SelectMany(provider => provider.GetSchemaTypes()))
        {
            if (!string.IsNullOrWhiteSpace(type.Value) && values.Add(type.Value))
            {
                all.Add(type);
            }
        }

        All = all;
        _values = values;
    }

    public IReadOnlyList<SeoSchemaType> All { get; }

    /// <summary>
    /// Blank input returns false without consulting the set.
    /// </summary>
    public bool Contains(string value)
        => !string.IsNullOrWhiteSpace(value) && _values.Contains(value);

    private readonly System.Collections.Generic.HashSet<string> _values;
}

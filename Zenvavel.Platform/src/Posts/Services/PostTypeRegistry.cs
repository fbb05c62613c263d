/*
 * Gathers post type descriptors from every provider, validates each one and stores a copy keyed by
 * system name, ignoring case. A later descriptor with the same system name replaces the earlier
 * one. Once all descriptors are gathered, public types are checked for shared routes, then the set
 * is frozen and also exposed as a list sorted by Order, then SystemName. Any failed check throws
 * InvalidOperationException from the constructor, so no registry is created.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Single immutable path/name authority for native post types.
/// </summary>
internal sealed class PostTypeRegistry : IPostTypeRegistry
{
    /// <summary>
    /// A path is rejected if it equals a root or sits beneath one, ignoring case. For example,
    /// "Tag" and "tag/x" are rejected, while "tags" passes.
    /// </summary>
    private static readonly string[] ReservedRouteRoots = ["posts", "category", "tag", "author", "feed"];
    private readonly FrozenDictionary<string, PostTypeDescriptor> _byName;
    public PostTypeRegistry(IEnumerable<IPostTypeProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        var descriptors = new Dictionary<string, PostTypeDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var descriptor in providers.SelectMany(provider => provider.GetPostTypes()))
        {
            // Validation runs on the provider's original descriptor, so every taxonomy key is
            // checked, including those the snapshot later drops as duplicates.
            Validate(descriptor);
            // The indexer overwrites rather than throwing. Registering "Article" after "article"
            // keeps only the "Article" descriptor.
            descriptors[descriptor.SystemName] = Snapshot(descriptor);
        }
        ValidateRouteUniqueness(descriptors.Values);
        _byName = descriptors.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        All = [.. _byName.Values.OrderBy(descriptor => descriptor.Order).ThenBy(descriptor => descriptor.SystemName)];
    }
    public IReadOnlyCollection<PostTypeDescriptor> All
    {
        get;
    }
    public PostTypeDescriptor? Find(string systemName)
    {
        // An empty name throws, while an unknown name returns null.
        ArgumentException.ThrowIfNullOrEmpty(systemName);
        return _byName.GetValueOrDefault(systemName);
    }
    /// <summary>
    /// The record copy gets its own taxonomy list without case-insensitive duplicates, keeping the
    /// first spelling. For example, ["News","news","Tech"] becomes ["News","Tech"].
    /// </summary>
    private static PostTypeDescriptor Snapshot(PostTypeDescriptor descriptor) => descriptor with
    {
        Taxonomies = new List<string>(descriptor.Taxonomies.Distinct(StringComparer.OrdinalIgnoreCase))
    };
    private static void Validate(PostTypeDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ValidateKey(descriptor.SystemName, nameof(PostTypeDescriptor.SystemName), 64);
        ValidateLabel(descriptor.SingularDisplayName, nameof(PostTypeDescriptor.SingularDisplayName));
        ValidateLabel(descriptor.PluralDisplayName, nameof(PostTypeDescriptor.PluralDisplayName));
        ValidatePath(descriptor.RoutePrefix, nameof(PostTypeDescriptor.RoutePrefix));
        ValidatePath(descriptor.ArchiveSlug, nameof(PostTypeDescriptor.ArchiveSlug));
        ValidateUnreservedPath(descriptor.RoutePrefix, nameof(PostTypeDescriptor.RoutePrefix));
        ValidateUnreservedPath(descriptor.ArchiveSlug, nameof(PostTypeDescriptor.ArchiveSlug));
        foreach (var slug in descriptor.Taxonomies) ValidateKey(slug, nameof(PostTypeDescriptor.Taxonomies), 64);
    }
    private static void ValidateKey(string value, string propertyName, int maxLength)
    {
        // The null and whitespace check comes first, so value[0] is only read on a non-empty
        // string. For example, "blog-post" passes, while "2col" and "_x" fail because they don't
        // start with a letter.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength || value.Any(character => !IsKeyCharacter(character)) || !char.IsAsciiLetter(value[0]))
            throw new InvalidOperationException($"Invalid post type registration: {propertyName} '{value}'.");
    }
    private static bool IsKeyCharacter(char character) => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_';
    private static void ValidateLabel(string value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128) throw new InvalidOperationException("Invalid post type registration: " + propertyName + " is required and limited to 128 characters.");
    }
    private static void ValidatePath(string value, string propertyName)
    {
        // Segments are allowed, but not at either end. "news/archive" passes, while "/news",
        // "news/" and "a..b" fail, as does any whitespace or backslash.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.StartsWith('/') || value.EndsWith('/') || value.Contains("..", StringComparison.Ordinal) || value.Any(character => char.IsWhiteSpace(character) || character == '\\'))
            throw new InvalidOperationException($"Invalid post type registration: {propertyName} '{value}'.");
    }
    private static void ValidateUnreservedPath(string value, string propertyName)
    {
        if (ReservedRouteRoots.Any(root => string.Equals(value, root, StringComparison.OrdinalIgnoreCase) || value.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Invalid post type registration: {propertyName} '{value}' is reserved.");
    }
    private static void ValidateRouteUniqueness(IEnumerable<PostTypeDescriptor> descriptors)
    {
        // Only public types are compared, so non-public types may share a prefix. Grouping ignores
        // case, so "News" and "news" clash, and only the first clashing group is reported.
        var routeDuplicate = descriptors.Where(descriptor => descriptor.IsPublic).GroupBy(descriptor => descriptor.RoutePrefix, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (routeDuplicate is not null) throw new InvalidOperationException("Post types cannot share route prefix '" + routeDuplicate.Key + "'.");
        // Archive slugs only clash among public types that have archives.
        var archiveDuplicate = descriptors.Where(descriptor => descriptor.IsPublic && descriptor.HasArchive).GroupBy(descriptor => descriptor.ArchiveSlug, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (archiveDuplicate is not null) throw new InvalidOperationException("Post types cannot share archive slug '" + archiveDuplicate.Key + "'.");
    }
}

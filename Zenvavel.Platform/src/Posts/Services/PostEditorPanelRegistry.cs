/*
 * Builds a fixed, case-insensitive catalogue of post editor panels from every registered provider,
 * validating each descriptor as it is read. The constructor does all the work once; afterwards the
 * frozen lookup and the sorted All list are only read. GetPanels filters All by enablement,
 * placement and post type, so callers receive panels already in display order.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed class PostEditorPanelRegistry : IPostEditorPanelRegistry
{
    private readonly FrozenDictionary<string, PostEditorPanelDescriptor> _byId;

    public PostEditorPanelRegistry(IEnumerable<IPostEditorPanelProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Ids are compared ignoring case, so a later panel with Id "Seo" replaces an earlier "seo"
        // instead of failing.
        var descriptors = new Dictionary<string, PostEditorPanelDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var panel in providers.SelectMany(provider => provider.GetPanels()))
        {
            Validate(panel);
            // The stored copy keeps post types in their first spelling with case-insensitive
            // duplicates dropped, e.g. "Page","page" becomes "Page".
            descriptors[panel.Id] = panel with
            {
                PostTypes = new List<string>(panel.PostTypes.Distinct(StringComparer.OrdinalIgnoreCase))
            };
        }

        _byId = descriptors.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // Sorts by Order, then Id: Orders 1 "b", 1 "a", 0 "z" give z, a, b.
        All = new List<PostEditorPanelDescriptor>(_byId.Values.OrderBy(panel => panel.Order).ThenBy(panel => panel.Id));
    }

    public IReadOnlyCollection<PostEditorPanelDescriptor> All { get; }

    public IReadOnlyList<PostEditorPanelDescriptor> GetPanels(string postType, PostEditorPanelPlacement placement)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(postType);

        var panels = new List<PostEditorPanelDescriptor>();
        // An empty PostTypes list means the panel applies to every post type.
        panels.AddRange(All.Where(panel => panel.IsEnabled
                && panel.Placement == placement
                && (panel.PostTypes.Count == 0 || panel.PostTypes.Contains(postType, StringComparer.OrdinalIgnoreCase))));
        return panels.AsReadOnly();
    }

    private static void Validate(PostEditorPanelDescriptor panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // Any failed check throws, so one bad descriptor stops the whole registry from being
        // built.
        ValidateKey(panel.Id, nameof(panel.Id), 128);
        ValidateLabel(panel.DisplayName, nameof(panel.DisplayName));

        // Unlike keys, component names may not contain '-'.
        if (string.IsNullOrWhiteSpace(panel.ComponentName)
            || panel.ComponentName.Length > 200
            || panel.ComponentName.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '.' and not '_'))
            throw new InvalidOperationException($"Invalid post editor panel registration: ComponentName '{panel.ComponentName}'.");

        // A null permission is accepted; only its length is limited.
        if (panel.RequiredPermission is { Length: > 200 })
            throw new InvalidOperationException("Invalid post editor panel registration: RequiredPermission is limited to 200 characters.");

        foreach (var postType in panel.PostTypes)
            ValidateKey(postType, nameof(panel.PostTypes), 64);
    }

    private static void ValidateKey(string value, string propertyName, int maxLength)
    {
        // "2col" fails on its first character; "blog.post-v2" passes.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength || !char.IsAsciiLetter(value[0])
            || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_' and not '.'))
            throw new InvalidOperationException($"Invalid post editor panel registration: {propertyName} '{value}'.");
    }

    private static void ValidateLabel(string value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
            throw new InvalidOperationException($"Invalid post editor panel registration: {propertyName} is required and limited to 128 characters.");
    }
}

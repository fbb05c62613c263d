using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Core.Navigation;

/// <summary>A kind of object menu items can link to (pages, posts, terms, ...).</summary>
public interface IMenuItemSourceProvider
{
    /// <summary>The key stored on menu items ("page", "post", ...).</summary>
    string SourceType { get; }

    string DisplayName { get; }

    /// <summary>The heading the editor lists the source under.</summary>
    string Group { get; }

    int Order { get; }

    Task<IReadOnlyList<MenuItemCandidate>> GetRecentAsync(int take, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MenuItemCandidate>> SearchAsync(string term, int take, CancellationToken cancellationToken = default);

    /// <summary>
    /// Where the objects lead in the culture; an object without a live address in it is left out
    /// of the result.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, MenuLinkTarget>> ResolveAsync(
        IReadOnlyCollection<Guid> objectIds,
        string culture,
        CancellationToken cancellationToken = default);
}

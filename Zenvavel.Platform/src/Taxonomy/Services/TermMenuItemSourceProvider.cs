/*
 * Supplies menu-picker candidates and link targets for the terms of one taxonomy, chosen by its
 * system name. GetRecentAsync and SearchAsync both run QueryAsync, which lists term ids with a
 * culture-resolved name, optionally filtered by a substring, ordered by display order then name
 * and capped at take. ResolveAsync turns chosen term ids into front-end URLs by joining the URL
 * prefix with a slug for the requested culture. Every setting is fixed at construction.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Platform.Data;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// Menu item source for terms of one taxonomy (category or tag). Each taxonomy gets its own
/// instance so the picker can offer them under separate labels; both read the shared term
/// tables and differ only in the taxonomy they filter on and the front-end path they produce.
/// </summary>
internal sealed class TermMenuItemSourceProvider : IMenuItemSourceProvider
{
    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;
    /// <summary>
    /// Compared with TaxonomyDefinition.SystemName in every query, so only this taxonomy's terms
    /// come back.
    /// </summary>
    private readonly string _taxonomySystemName;
    private readonly string _sourceType;
    private readonly string _displayName;
    /// <summary>
    /// Prefix of every resolved URL; its trailing slashes are trimmed before the slug is appended.
    /// </summary>
    private readonly string _urlPrefix;
    private readonly int _order;

    public TermMenuItemSourceProvider(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        string taxonomySystemName,
        string sourceType,
        string displayName,
        string urlPrefix,
        int order)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
        _taxonomySystemName = taxonomySystemName;
        _sourceType = sourceType;
        _displayName = displayName;
        _urlPrefix = urlPrefix;
        _order = order;
    }

    public string SourceType => _sourceType;
    public string DisplayName => _displayName;

    // Every taxonomy is grouped under the one shared taxonomy label,
    // regardless of categories, tags, or how many there are.
    public string Group => "طبقه‌بندی";
    public int Order => _order;

    public Task<IReadOnlyList<MenuItemCandidate>> GetRecentAsync(int take, CancellationToken cancellationToken = default)
        => QueryAsync(term: null, take, cancellationToken);

    public Task<IReadOnlyList<MenuItemCandidate>> SearchAsync(string term, int take, CancellationToken cancellationToken = default)
        => QueryAsync(term, take, cancellationToken);

    private async Task<IReadOnlyList<MenuItemCandidate>> QueryAsync(string? term, int take, CancellationToken cancellationToken)
    {
        // Read once per call; ResolveAsync takes its culture as an argument instead.
        var culture = _cultureContext.CurrentCulture;
        // The name falls back from the current culture's translation to any translation, then to a
        // placeholder, so it is never null; no ordering picks among several fallback translations.
        var query = _dbContext.Set<Term>()
            .Where(t => _dbContext.Set<TaxonomyDefinition>()
                .Any(taxonomy => taxonomy.Id == t.TaxonomyId && taxonomy.SystemName == _taxonomySystemName))
            .Select(t => new
            {
                t.Id,
                t.DisplayOrder,
                Name = t.Translations.Where(tr => tr.Culture == culture)
                                  .Select(tr => tr.Name)
                                  .FirstOrDefault()
                       ?? t.Translations.Select(tr => tr.Name).FirstOrDefault()
                       ?? "(بدون نام)"
            });

        // A null, empty or whitespace term skips the filter, which is how GetRecentAsync lists
        // terms.
        if (!string.IsNullOrWhiteSpace(term))
        {
            // Wraps the term for a contains match, e.g. "art" becomes "%art%".
            var pattern = "%" + term + "%";
            query = query.Where(t => EF.Functions.Like(t.Name, pattern));
        }

        // Sorting and Take run in the database, with ties in display order broken by the resolved
        // name.
        var rows = await query
            .OrderBy(t => t.DisplayOrder)
            .ThenBy(t => t.Name)
            .Take(take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Terms are shown by name only, without a permalink preview.
        return rows
            .Select(row => new MenuItemCandidate(row.Id, row.Name, null))
            .ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, MenuLinkTarget>> ResolveAsync(
        IReadOnlyCollection<Guid> objectIds,
        string culture,
        CancellationToken cancellationToken = default)
    {
        // An empty id set returns an empty map without querying the database.
        if (objectIds.Count == 0)
        {
            return new Dictionary<Guid, MenuLinkTarget>();
        }

        var ids = objectIds.ToList();
        // Ids that are unknown or belong to another taxonomy are absent from the result, so
        // callers get no key for them.
        var rows = await _dbContext.Set<Term>()
            .Where(t => _dbContext.Set<TaxonomyDefinition>()
                .Any(taxonomy => taxonomy.Id == t.TaxonomyId && taxonomy.SystemName == _taxonomySystemName)
                && ids.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                Slug = t.Translations.Where(tr => tr.Culture == culture)
                                  .Select(tr => tr.Slug)
                                  .FirstOrDefault(),
                FallbackSlug = t.Translations.Select(tr => tr.Slug).FirstOrDefault()
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var map = new Dictionary<Guid, MenuLinkTarget>();
        foreach (var row in rows)
        {
            // Fall back to any translation if the current culture has none.
            var slug = row.Slug
                ?? row.FallbackSlug
                ?? string.Empty;

            // E.g. prefix "/category/" and slug "news" give "/category/news"; with no translation
            // at all the slug is empty and the link is "/category/".
            map[row.Id] = new MenuLinkTarget(_urlPrefix.TrimEnd('/') + "/" + slug, null);
        }

        return map;
    }
}

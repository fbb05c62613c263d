/*
 * Lists taxonomy terms from the first registered post provider, either as a flat sorted list or,
 * for categories in tree layout, as a depth-first outline. Up to 200 terms are fetched and
 * optionally filtered to those with posts. The result is then capped by Count, clamped to 1–200.
 * The view model also carries the largest post count among the filtered terms, or 0 when none
 * remain.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.TaxonomyList;

public sealed record TaxonomyListViewModel(
    TaxonomyListSettings Settings,
    IReadOnlyList<TaxonomyListItem> Items,
    int MaxCount);

[ViewComponent(Name = "taxonomy-list")]
[Widget("taxonomyList", DisplayName = "دسته‌ها و برچسب‌ها", Category = "content", Icon = "ri-price-tag-3-line", SettingsType = typeof(TaxonomyListSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class TaxonomyListViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(TaxonomyListSettings settings)
    {
        // With no provider registered, the list is empty rather than an error.
        var provider = providers.FirstOrDefault();
        var terms = provider is null
            ? Array.Empty<WidgetTaxonomyTerm>()
            : await provider.GetTermsAsync(settings.Taxonomy, null, 200);
        var filtered = terms
            .Where(term => !settings.HideEmpty || term.PostCount > 0)
            .ToList();
        // Tree layout applies only when Taxonomy is category. Any other taxonomy renders flat at
        // depth 0, even with tree chosen.
        var items = settings.Layout == "tree" && settings.Taxonomy == "category"
            ? FlattenTree(filtered, settings.Count)
            : Order(filtered, settings).Take(Math.Clamp(settings.Count, 1, 200)).Select(term => new TaxonomyListItem(term, 0)).ToArray();
        return View(new TaxonomyListViewModel(settings, items, filtered.Count == 0 ? 0 : filtered.Max(term => term.PostCount)));
    }

    /// <summary>
    /// Ties in count are broken by name ascending even when Descending is set. For example, b(5),
    /// a(5), c(2) sorted descending gives a, b, c.
    /// </summary>
    private static IEnumerable<WidgetTaxonomyTerm> Order(IEnumerable<WidgetTaxonomyTerm> terms, TaxonomyListSettings settings)
        => settings.OrderBy == "count"
            ? settings.Descending ? terms.OrderByDescending(term => term.PostCount).ThenBy(term => term.Name) : terms.OrderBy(term => term.PostCount).ThenBy(term => term.Name)
            : settings.Descending ? terms.OrderByDescending(term => term.Name) : terms.OrderBy(term => term.Name);

    private static IReadOnlyList<TaxonomyListItem> FlattenTree(IReadOnlyList<WidgetTaxonomyTerm> terms, int count)
    {
        var result = new List<TaxonomyListItem>();
        var ids = terms.Select(term => term.Id).ToHashSet();
        // A term whose parent is not among the filtered terms is grouped under Guid.Empty with the
        // real roots. This covers children of parents removed by HideEmpty, so such orphans show
        // at depth 0.
        var children = terms.ToLookup(term => term.ParentId is { } parent && ids.Contains(parent) ? parent : Guid.Empty);
        void Add(Guid parent, int depth)
        {
            foreach (var term in children[parent].OrderBy(item => item.Name))
            {
                // The cap is checked before every add. The return ends only the current level, and
                // each enclosing loop then meets the same check and stops too.
                if (result.Count >= Math.Clamp(count, 1, 200)) return;
                result.Add(new TaxonomyListItem(term, depth));
                // Recursing right after each add places a term's children directly beneath it,
                // with siblings sorted by name.
                Add(term.Id, depth + 1);
            }
        }
        Add(Guid.Empty, 0);
        return result;
    }
}

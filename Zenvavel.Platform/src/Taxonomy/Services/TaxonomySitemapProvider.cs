/*
 * Supplies sitemap entries for term browsing pages, one per term translation whose taxonomy is
 * "category" or "tag" and is switched on in the SEO settings, which are reread on every call.
 * CountAsync and GetNodesAsync run the same join of translations, terms and definitions with the
 * same name filter, so the total matches what paging returns. For each page, a second query
 * gathers every translation of the page's terms to attach as alternates. The culture context
 * builds every path from a culture and a "prefix/slug" string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// Publishes the category and tag browsing pages. It emits one path per translated term, including terms under a
/// disabled language because a path is expected to render under the culture it names and the culture context falls
/// back when that culture is off.
/// </summary>
internal sealed class TaxonomySitemapProvider : ISitemapProvider
{
	private readonly PlatformDbContext _dbContext;
	private readonly ICultureContext _cultureContext;
	private readonly ISiteSeoSettingsProvider? _settings;

	public TaxonomySitemapProvider(
		PlatformDbContext dbContext,
		ICultureContext cultureContext,
		IEnumerable<ISiteSeoSettingsProvider> settingsProviders)
	{
		_dbContext = dbContext;
		_cultureContext = cultureContext;
		// Only the first registered settings provider is read. When there is none,
		// IncludedTaxonomiesAsync uses a default snapshot.
		_settings = settingsProviders.FirstOrDefault();
	}

	/// <inheritdoc />
	public string Key => "taxonomies";

	/// <inheritdoc />
	public async Task<int> CountAsync(CancellationToken cancellationToken = default)
	{
		var included = await IncludedTaxonomiesAsync(cancellationToken).ConfigureAwait(false);
		// With no taxonomy included, the count is zero without a database query.
		if (included.Count == 0)
			return 0;

		return await _dbContext.Set<TermTranslation>()
			.AsNoTracking()
			.Join(_dbContext.Set<Term>(), translation => translation.TermId, term => term.Id, (translation, term) => new { translation, term })
			.Join(_dbContext.Set<TaxonomyDefinition>(), row => row.term.TaxonomyId, taxonomy => taxonomy.Id,
				(row, taxonomy) => new { row.translation, row.term, taxonomy.SystemName })
			.CountAsync(row => included.Contains(row.SystemName), cancellationToken)
			.ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(
		int skip,
		int take,
		CancellationToken cancellationToken = default)
	{
		var included = await IncludedTaxonomiesAsync(cancellationToken).ConfigureAwait(false);
		if (included.Count == 0)
			return Array.Empty<SitemapNode>();

		var page = await _dbContext.Set<TermTranslation>()
			.AsNoTracking()
			.Join(_dbContext.Set<Term>(), translation => translation.TermId, term => term.Id, (translation, term) => new { translation, term })
			.Join(_dbContext.Set<TaxonomyDefinition>(), row => row.term.TaxonomyId, taxonomy => taxonomy.Id,
				(row, taxonomy) => new { row.translation, row.term, taxonomy.SystemName })
			.Where(row => included.Contains(row.SystemName))
			.OrderBy(row => row.term.Id).ThenBy(row => row.translation.Culture)
			.Skip(skip).Take(take)
			.Select(row => new
			{
				row.term.Id,
				Culture = row.translation.Culture,
				row.SystemName,
				Slug = row.translation.Slug,
				row.term.ModifiedOnUtc,
				row.term.CreatedOnUtc,
				row.translation.Seo.SitemapChangeFrequency,
				row.translation.Seo.SitemapPriority
			})
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);

		var termIds = page.Select(node => node.Id).Distinct().ToList();

		// This query is filtered only by the page's term Ids, so each node gets every translation
		// of its term as an alternate. That includes its own culture and translations that fall on
		// other pages.
		var alternates = await _dbContext.Set<TermTranslation>()
			.AsNoTracking()
			.Join(_dbContext.Set<Term>(), translation => translation.TermId, term => term.Id, (translation, term) => new { translation, term })
			.Join(_dbContext.Set<TaxonomyDefinition>(), row => row.term.TaxonomyId, taxonomy => taxonomy.Id,
				(row, taxonomy) => new { row.translation, row.term, taxonomy.SystemName })
			.Where(row => termIds.Contains(row.translation.TermId))
			.Select(row => new
			{
				Id = row.translation.TermId,
				Culture = row.translation.Culture,
				row.SystemName,
				Slug = row.translation.Slug
			})
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);

		var alternatesByTerm = alternates
			.GroupBy(translation => translation.Id)
			.ToDictionary(
				group => group.Key,
				group =>
				{
					var items = new List<SitemapAlternate>();
					items.AddRange(group.Select(item => new SitemapAlternate(
						item.Culture,
						_cultureContext.BuildContentPath(item.Culture, $"{Prefix(item.SystemName)}/{item.Slug}"))));
					return (IReadOnlyList<SitemapAlternate>)items;
				});

		// Missing values fall back as follows: last modified uses the creation time, change
		// frequency becomes Weekly, and priority becomes 50. For example, a stored 80 becomes 0.8
		// and none becomes 0.5. A term with no gathered alternates gets null.
		return page.Select(row => new SitemapNode(
			_cultureContext.BuildContentPath(row.Culture, $"{Prefix(row.SystemName)}/{row.Slug}"),
			row.ModifiedOnUtc ?? row.CreatedOnUtc,
			row.SitemapChangeFrequency ?? SitemapChangeFrequency.Weekly,
			(row.SitemapPriority ?? 50) / 100d,
			alternatesByTerm.GetValueOrDefault(row.Id))).ToList();
	}

	private async Task<List<string>> IncludedTaxonomiesAsync(CancellationToken cancellationToken)
	{
		var settings = _settings is null
			? new SiteSeoSettingsSnapshot()
			: await _settings.GetAsync(cancellationToken).ConfigureAwait(false);

		// The list is built in a fixed order. For example, categories on and tags off gives just
		// "category".
		var included = new List<string>(2);
		if (settings.IncludeCategoriesInSitemap)
			included.Add("category");
		if (settings.IncludeTagsInSitemap)
			included.Add("tag");

		return included;
	}

	/// <summary>
	/// The comparison ignores case, so "Category" gives "category", while every other system name
	/// gives "tag".
	/// </summary>
	private static string Prefix(string taxonomySystemName) =>
		string.Equals(taxonomySystemName, "category", StringComparison.OrdinalIgnoreCase)
			? "category"
			: "tag";
}

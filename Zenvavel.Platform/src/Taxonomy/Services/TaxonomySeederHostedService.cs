/*
 * Runs once when the host starts, so that every registry taxonomy has a stored definition and,
 * where it declares one, a default term. It loads all stored definitions into a name map that
 * ignores case. It adds a definition for each descriptor with no row, then saves. Only after that
 * save does it walk the descriptors that declare a default term and add a term for each taxonomy
 * still lacking one, so the definitions created in the first pass are written before their Id is
 * read. Stored definitions are left as they are: their display name and hierarchy flag are not
 * refreshed from the descriptor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// Makes sure every taxonomy a module declared exists, together with its default term where it declares one, before
/// any request runs.
/// </summary>
internal sealed class TaxonomySeederHostedService : IHostedService
{
	private readonly IServiceProvider _serviceProvider;

	public TaxonomySeederHostedService(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// The database context and the other services come from a scope opened here, and that
		// scope is disposed when this method returns.
		await using var scope = _serviceProvider.CreateAsyncScope();
		var dbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
		var registry = scope.ServiceProvider.GetRequiredService<ITaxonomyRegistry>();
		var cultureContext = scope.ServiceProvider.GetRequiredService<ICultureContext>();

		var definitions = dbContext.Set<TaxonomyDefinition>();
		var existingDefinitions = await definitions.ToListAsync(cancellationToken).ConfigureAwait(false);
		// ToDictionary throws if two stored rows have names that differ only in case.
		var existing = existingDefinitions.ToDictionary(
			taxonomy => taxonomy.SystemName,
			StringComparer.OrdinalIgnoreCase);

		foreach (var descriptor in registry.All)
		{
			if (!existing.TryGetValue(descriptor.SystemName, out var taxonomy))
			{
				taxonomy = new TaxonomyDefinition
				{
					SystemName = descriptor.SystemName,
					DisplayName = descriptor.DisplayName,
					IsHierarchical = descriptor.IsHierarchical
				};
				definitions.Add(taxonomy);
				// Recording the new definition lets the second loop look up its Id by name without
				// querying again.
				existing[descriptor.SystemName] = taxonomy;
			}
		}

		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

		foreach (var descriptor in registry.All.Where(taxonomy => taxonomy.HasDefaultTerm))
		{
			var taxonomyId = existing[descriptor.SystemName].Id;

			// Any default term already present for the taxonomy, in any culture, is enough to skip
			// it, so restarts add no duplicates.
			var hasDefault = await dbContext.Set<Term>()
				.AsNoTracking()
				.AnyAsync(term => term.TaxonomyId == taxonomyId && term.IsDefault, cancellationToken)
				.ConfigureAwait(false);

			if (hasDefault)
				continue;

			var term = new Term
			{
				TaxonomyId = taxonomyId,
				IsDefault = true,
				// Sorts above any administrator-created term, whatever order value they carry.
				DisplayOrder = int.MinValue
			};

			// The single translation uses whichever culture the culture context reports at
			// startup. A blank descriptor slug falls back to "default"; the category descriptor
			// supplies "uncategorized".
			term.Translations.Add(new TermTranslation
			{
				LanguageId = cultureContext.CurrentLanguageId,
				Culture = cultureContext.CurrentCulture,
				Name = descriptor.DefaultTermName!,
				Slug = string.IsNullOrWhiteSpace(descriptor.DefaultTermSlug) ? "default" : descriptor.DefaultTermSlug!,
				Description = descriptor.DefaultTermDescription
			});

			dbContext.Add(term);
		}

		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

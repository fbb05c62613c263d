using System;
using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// Gathers the descriptors every <see cref="ITaxonomyProvider"/> in the container contributes. The container is the
/// discovery mechanism, so nothing more than a registration needs to change when a module adds a taxonomy.
/// </summary>
public sealed class TaxonomyRegistry : ITaxonomyRegistry
{
	private readonly Dictionary<string, TaxonomyDescriptor> _taxonomies;

	public TaxonomyRegistry(IEnumerable<ITaxonomyProvider> providers)
	{
		ArgumentNullException.ThrowIfNull(providers);
		// Names differing only in case count as one taxonomy here, matching the seeder's lookup.
		_taxonomies = new Dictionary<string, TaxonomyDescriptor>(StringComparer.OrdinalIgnoreCase);
		// Later providers overwrite earlier ones with the same system name, so the last registered
		// descriptor wins.
		foreach (var descriptor in providers.SelectMany(provider => provider.GetTaxonomies()))
			_taxonomies[descriptor.SystemName] = descriptor;
	}

	/// <inheritdoc />
	public IReadOnlyCollection<TaxonomyDescriptor> All =>
		_taxonomies.Values.OrderBy(taxonomy => taxonomy.Order).ThenBy(taxonomy => taxonomy.SystemName).ToList();

	/// <inheritdoc />
	public TaxonomyDescriptor? Find(string systemName) =>
		systemName is not null && _taxonomies.TryGetValue(systemName, out var taxonomy) ? taxonomy : null;
}

using System.Collections.Generic;
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// The taxonomies the platform itself ships with: Category and Tag. Any other module can broaden the set.
/// </summary>
internal sealed class CoreTaxonomyProvider : ITaxonomyProvider
{
	/// <summary>
	/// Only category declares a default term; tag has none, so the seeder skips it. Order 10 and 20
	/// keep category listed before tag.
	/// </summary>
	public IEnumerable<TaxonomyDescriptor> GetTaxonomies() =>
	[
		new TaxonomyDescriptor
		{
			SystemName = "category",
			DisplayName = "دسته‌ها",
			IsHierarchical = true,
			Order = 10,
			DefaultTermName = "دسته‌بندی نشده",
			DefaultTermSlug = "uncategorized",
			DefaultTermDescription = "دسته پیش‌فرض مطالبی که دسته دیگری ندارند."
		},
		new TaxonomyDescriptor { SystemName = "tag", DisplayName = "برچسب‌ها", IsHierarchical = false, Order = 20 }
	];
}

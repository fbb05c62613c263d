/*
 * Describes one taxonomy by a unique system name, a display name and whether its terms can nest.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Domain;

public sealed class TaxonomyDefinition : Entity
{
    public const string Categories = "category";
    public const string Tags = "tag";

    public required string SystemName { get; set; }

    public required string DisplayName { get; set; }

    public bool IsHierarchical { get; set; }
}

/*
 * Entity for one node of the geography tree, linked to its parent by ParentId and Parent.
 */
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Geography;

namespace Zenvavel.Platform.Features.Geo.Domain;

public sealed class GeographicRegion : Entity
{
    public int SourceId { get; set; }
    public Guid? ParentId { get; set; }
    public GeographicRegion? Parent { get; set; }
    /// <summary>
    /// Starts as an empty collection, so it is never null on a new instance.
    /// </summary>
    public ICollection<GeographicRegion> Children { get; set; } = [];
    public GeographicRegionType Type { get; set; }
    public string? Code { get; set; }
    public required string Name { get; set; }
    public required string LatinName { get; set; }
}

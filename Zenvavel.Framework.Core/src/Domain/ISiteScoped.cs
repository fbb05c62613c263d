namespace Zenvavel.Framework.Core.Domain;

/// <summary>
/// Marks an entity whose rows belong to one site. The <c>SiteId</c> column (an <see cref="int"/>)
/// is added and filtered by the data layer, as a CLR or a shadow property.
/// </summary>
public interface ISiteScoped
{
    /// <summary>The name of the site column.</summary>
    const string SiteId = nameof(SiteId);
}

namespace Zenvavel.Framework.Core.Domain;

/// <summary>
/// Marks an entity that records the site it was written on (a nullable <c>SiteId</c> column)
/// without being filtered by it.
/// </summary>
public interface ISiteRecorded
{
    /// <summary>The name of the site column.</summary>
    const string SiteId = nameof(SiteId);
}

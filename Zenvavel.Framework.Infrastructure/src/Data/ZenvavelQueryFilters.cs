namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Names of the EF Core global query filters applied to every entity carrying
/// <see cref="Core.Domain.ISoftDelete"/> or <see cref="Core.Domain.ISiteRecorded"/>.
/// Use them with <see cref="Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.IgnoreQueryFilters"/>.
/// </summary>
public static class ZenvavelQueryFilters
{
    /// <summary>Excludes rows marked <c>IsDeleted</c>.</summary>
    public const string SoftDelete = "SoftDelete";

    /// <summary>Scopes rows to the current site.</summary>
    public const string Site = "Site";

    /// <summary>The site-isolation column the global query filter discriminates on.</summary>
    public const string SiteIdColumn = "SiteId";
}

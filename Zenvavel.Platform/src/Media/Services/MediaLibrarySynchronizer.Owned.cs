using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Infrastructure.Data;

namespace Zenvavel.Platform.Features.Media.Services;

public sealed partial class MediaLibrarySynchronizer
{
    /// <summary>
    /// The rows one library owns: its owning site's rows whatever the current site, with the named
    /// query filters (such as "SoftDelete") lifted as well.
    /// </summary>
    private IQueryable<T> Owned<T>(LibraryRoot library, string[] ignoredFilters) where T : class, ISiteScoped
        => _dbContext.Set<T>()
            .IgnoreQueryFilters([ZenvavelQueryFilters.Site, .. ignoredFilters])
            .Where(row => EF.Property<int>(row, ISiteScoped.SiteId) == library.OwnerSiteId);
}

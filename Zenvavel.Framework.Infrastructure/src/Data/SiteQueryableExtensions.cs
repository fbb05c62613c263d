using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Query-side entry point of cross-site access.
/// </summary>
public static class SiteQueryableExtensions
{
    /// <summary>
    /// Lifts the site filter from a site-scoped entity's query so it reads every site's rows. Other named
    /// query filters, such as the soft-delete filter, stay in effect — only the <c>Site</c> filter steps aside.
    /// </summary>
    public static IQueryable<T> AcrossSites<T>(this IQueryable<T> source)
        where T : class
        => source.IgnoreQueryFilters(new[] { "Site" });
}

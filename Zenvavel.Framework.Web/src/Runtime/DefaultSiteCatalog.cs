using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     <see cref="ISiteCatalog"/> over the single configured site, until a tenancy plugin registers a real
///     catalogue. One descriptor keeps Sites/Default safe to access.
/// </summary>
internal sealed class DefaultSiteCatalog : ISiteCatalog
{
    /// <summary>
    /// A single shared array, so Sites and Default always refer to the same primary descriptor.
    /// </summary>
    private static readonly SiteDescriptor[] Single = [SiteDescriptor.Primary];

    public IReadOnlyList<SiteDescriptor> Sites => Single;

    public SiteDescriptor Default => SiteDescriptor.Primary;
}

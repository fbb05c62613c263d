using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     <see cref="ISiteContext"/> over the single site configuration resolves to the primary site until something
///     switches it.
/// </summary>
internal sealed class DefaultSiteContext : ISiteContext
{
    public int SiteId => Site.Id;

    public string Name => Site.Name;

    /// <summary>
    ///     Points this context at another site. Concrete-type, not on the interface, so code that only holds an
    ///     <see cref="ISiteContext"/> cannot change its site.
    /// </summary>
    public void Use(SiteDescriptor site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Not synchronised; switching affects every holder of this instance.
        Site = site;
    }

    /// <summary>The site this context currently represents; the primary site until something switches it.</summary>
    public SiteDescriptor Site { get; private set; } = SiteDescriptor.Primary;
}

using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The current site's identity (name, tagline, logo, culture) as pages and jobs show it.</summary>
public interface ISiteMetadataProvider
{
    Task<SiteMetadata> GetAsync(CancellationToken cancellationToken = default);
}

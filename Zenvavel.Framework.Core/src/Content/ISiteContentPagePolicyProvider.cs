namespace Zenvavel.Framework.Core.Content;

/// <summary>Reads which pages serve as the site's front page and posts page.</summary>
public interface ISiteContentPagePolicyProvider
{
    Task<SiteContentPages> GetAsync(CancellationToken cancellationToken = default);
}

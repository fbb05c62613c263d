namespace Zenvavel.Framework.Core.Theming;

/// <summary>Supplies the site's default header and footer parts.</summary>
public interface ISiteLayoutPolicyProvider
{
    Task<SiteLayoutDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default);
}

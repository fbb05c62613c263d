using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Admin;

/// <summary>The admin shell's texts and images, built from the site's settings.</summary>
public interface IAdminBrandingProvider
{
    Task<AdminBranding> GetAsync(CancellationToken cancellationToken = default);
}

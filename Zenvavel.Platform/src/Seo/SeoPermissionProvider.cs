/*
 * Declares two SEO permissions, one for settings management and one for redirect management, both
 * grouped under "SEO"; the SEO admin menu entries require these names.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Seo;

internal sealed class SeoPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
        =>
        [
            new("content.seo.manage", "مدیریت تنظیمات سئو", "SEO"),
            new("content.seo.redirects", "مدیریت تغییر مسیرهای سئو", "SEO"),
        ];
}

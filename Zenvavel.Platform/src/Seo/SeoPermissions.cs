namespace Zenvavel.Platform.Features.Seo;

/// <summary>Permission keys contributed by the seo feature folder.</summary>
public static class SeoPermissions
{
    /// <summary>Page-level SEO management.</summary>
    public const string Manage = "content.seo.manage";

    /// <summary>Redirect rule management; the broader page-level SEO switch remains <see cref="Manage"/>.</summary>
    public const string ManageRedirects = "content.seo.redirects";

    // SEO governs how content is found and ranked, which is not the same question
    // as being allowed to change the site itself.
    public const string MobileView = "admin.mobile.settings.seo.view";
    /// <summary>
    /// Both mobile keys sit under the admin.mobile prefix, separate from Manage and
    /// ManageRedirects.
    /// </summary>
    public const string MobileManage = "admin.mobile.settings.seo.manage";
}

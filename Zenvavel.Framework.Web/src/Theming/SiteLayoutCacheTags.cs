namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Output-cache tag shape for a page that renders a layout part through the <c>LayoutPart</c>
/// view component. Editing a part should evict by <see cref="Part"/>(id).
/// </summary>
public static class SiteLayoutCacheTags
{
    /// <summary>The tag a cached copy of <paramref name="partId"/>'s render carries.</summary>
    public static string Part(Guid partId) => $"layout-part:{partId}";
}

/*
 * Supplies the three built-in post types: article, news and blog, with orders 10, 20 and 30. Each
 * enumeration runs the iterator again and yields new descriptor objects. All three get every
 * feature and the category and tag taxonomies.
 */
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed class CorePostTypeProvider : IPostTypeProvider
{
    /// <summary>
    /// All three descriptors reference this same array instance, so any change to a descriptor's
    /// Taxonomies array would show up in every core type.
    /// </summary>
    private static readonly string[] CoreTaxonomies = ["category", "tag"];

    public IEnumerable<PostTypeDescriptor> GetPostTypes()
    {
        yield return Create(
            "article",
            "مقاله",
            "مقالات",
            "articles",
            "محتوای تحلیلی و آموزشی بلند",
            "ri-article-line",
            10);

        yield return Create(
            "news",
            "خبر",
            "اخبار",
            "news",
            "محتوای خبری و زمان‌محور",
            "ri-newspaper-line",
            20);

        yield return Create(
            "blog",
            "یادداشت",
            "وبلاگ",
            "blog",
            "یادداشت‌ها و محتوای عمومی وبلاگ",
            "ri-quill-pen-line",
            30);
    }

    /// <summary>
    /// The route argument fills both RoutePrefix and ArchiveSlug. So the article type's archive is
    /// served at "articles" and its feed at "articles/feed" by PostEndpointConfigurator.
    /// </summary>
    private static PostTypeDescriptor Create(
        string systemName,
        string singular,
        string plural,
        string route,
        string description,
        string icon,
        int order) =>
        new()
        {
            SystemName = systemName,
            SingularDisplayName = singular,
            PluralDisplayName = plural,
            RoutePrefix = route,
            ArchiveSlug = route,
            Description = description,
            Icon = icon,
            Order = order,
            Features = PostTypeFeatures.All,
            Taxonomies = CoreTaxonomies
        };
}

/*
 * Builds the core widget catalog by reflecting over a fixed list of view component types.
 * GetWidgets maps each type through Describe, which reads the type's WidgetAttribute and copies
 * its metadata into a WidgetDescriptor along with the component type itself. No state is kept
 * beyond the static type list, so one instance can serve every caller. Descriptors come out in
 * list order, and a type without the attribute makes enumeration fail at that element.
 */
using System.Reflection;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Heading;
using Zenvavel.Platform.Features.Widgets.Catalog.Text;
using Zenvavel.Platform.Features.Widgets.Catalog.Image;
using Zenvavel.Platform.Features.Widgets.Catalog.Button;
using Zenvavel.Platform.Features.Widgets.Catalog.Icon;
using Zenvavel.Platform.Features.Widgets.Catalog.Badge;
using Zenvavel.Platform.Features.Widgets.Catalog.Quote;
using Zenvavel.Platform.Features.Widgets.Catalog.Spacer;
using Zenvavel.Platform.Features.Widgets.Catalog.Divider;
using Zenvavel.Platform.Features.Widgets.Catalog.Hero;
using Zenvavel.Platform.Features.Widgets.Catalog.Card;
using Zenvavel.Platform.Features.Widgets.Catalog.IconBox;
using Zenvavel.Platform.Features.Widgets.Catalog.ImageBox;
using Zenvavel.Platform.Features.Widgets.Catalog.IconList;
using Zenvavel.Platform.Features.Widgets.Catalog.ListGroup;
using Zenvavel.Platform.Features.Widgets.Catalog.Counter;
using Zenvavel.Platform.Features.Widgets.Catalog.ProgressBar;
using Zenvavel.Platform.Features.Widgets.Catalog.Alert;
using Zenvavel.Platform.Features.Widgets.Catalog.Rating;
using Zenvavel.Platform.Features.Widgets.Catalog.Testimonials;
using Zenvavel.Platform.Features.Widgets.Catalog.PricingTable;
using Zenvavel.Platform.Features.Widgets.Catalog.CallToAction;
using Zenvavel.Platform.Features.Widgets.Catalog.TableOfContents;
using Zenvavel.Platform.Features.Widgets.Catalog.Tabs;
using Zenvavel.Platform.Features.Widgets.Catalog.Accordion;
using Zenvavel.Platform.Features.Widgets.Catalog.Figure;
using Zenvavel.Platform.Features.Widgets.Catalog.Carousel;
using Zenvavel.Platform.Features.Widgets.Catalog.Gallery;
using Zenvavel.Platform.Features.Widgets.Catalog.Video;
using Zenvavel.Platform.Features.Widgets.Catalog.GoogleMaps;
using Zenvavel.Platform.Features.Widgets.Catalog.SoundCloud;
using Zenvavel.Platform.Features.Widgets.Catalog.SiteLogo;
using Zenvavel.Platform.Features.Widgets.Catalog.Menu;
using Zenvavel.Platform.Features.Widgets.Catalog.SearchForm;
using Zenvavel.Platform.Features.Widgets.Catalog.Breadcrumb;
using Zenvavel.Platform.Features.Widgets.Catalog.SocialIcons;
using Zenvavel.Platform.Features.Widgets.Catalog.NoticeBar;
using Zenvavel.Platform.Features.Widgets.Catalog.PageTools;
using Zenvavel.Platform.Features.Widgets.Catalog.LanguageSwitcher;
using Zenvavel.Platform.Features.Widgets.Catalog.Form;
using Zenvavel.Platform.Features.Widgets.Catalog.PostList;
using Zenvavel.Platform.Features.Widgets.Catalog.PostCarousel;
using Zenvavel.Platform.Features.Widgets.Catalog.TaxonomyList;
using Zenvavel.Platform.Features.Widgets.Catalog.PostAuthors;
using Zenvavel.Platform.Features.Widgets.Catalog.PostSearch;
using Zenvavel.Platform.Features.Widgets.Catalog.PostElements;
using Zenvavel.Platform.Features.Widgets.Catalog.MenuAnchor;
using Zenvavel.Platform.Features.Widgets.Catalog.RawHtml;

namespace Zenvavel.Platform.Features.Widgets.Services;

/// <summary>
/// The core widget catalog: each widget is a ViewComponent carrying
/// <see cref="WidgetAttribute"/>.
/// </summary>
internal sealed class CoreWidgetProvider : IWidgetProvider
{
    /// <summary>
    /// A widget appears in the catalog only if its type is listed here; no assembly scanning is
    /// done, so an unlisted view component is ignored even if it carries WidgetAttribute, and every
    /// listed type must carry it or Describe throws.
    /// </summary>
    private static readonly Type[] ComponentTypes =
    [
        typeof(HeadingViewComponent),
        typeof(TextViewComponent),
        typeof(ImageViewComponent),
        typeof(ButtonViewComponent),
        typeof(IconViewComponent),
        typeof(BadgeViewComponent),
        typeof(QuoteViewComponent),
        typeof(SpacerViewComponent),
        typeof(DividerViewComponent),
        typeof(HeroViewComponent),
        typeof(CardViewComponent),
        typeof(IconBoxViewComponent),
        typeof(ImageBoxViewComponent),
        typeof(IconListViewComponent),
        typeof(ListGroupViewComponent),
        typeof(CounterViewComponent),
        typeof(ProgressBarViewComponent),
        typeof(AlertViewComponent),
        typeof(RatingViewComponent),
        typeof(TestimonialsViewComponent),
        typeof(PricingTableViewComponent),
        typeof(CallToActionViewComponent),
        typeof(TableOfContentsViewComponent),
        typeof(TabsViewComponent),
        typeof(AccordionViewComponent),
        typeof(FigureViewComponent),
        typeof(CarouselViewComponent),
        typeof(GalleryViewComponent),
        typeof(VideoViewComponent),
        typeof(GoogleMapsViewComponent),
        typeof(SoundCloudViewComponent),
        typeof(SiteLogoViewComponent),
        typeof(MenuWidgetViewComponent),
        typeof(SearchFormViewComponent),
        typeof(BreadcrumbViewComponent),
        typeof(SocialIconsViewComponent),
        typeof(NoticeBarViewComponent),
        typeof(BackToTopViewComponent),
        typeof(SkipLinksViewComponent),
        typeof(LanguageSwitcherWidgetViewComponent),
        typeof(FormWidgetViewComponent),
        typeof(PostListViewComponent),
        typeof(PostCarouselViewComponent),
        typeof(ArchivePostsViewComponent),
        typeof(TaxonomyListViewComponent),
        typeof(PostAuthorsViewComponent),
        typeof(PostSearchViewComponent),
        typeof(PostTitleViewComponent),
        typeof(PostExcerptViewComponent),
        typeof(PostContentWidgetViewComponent),
        typeof(PostFeaturedImageViewComponent),
        typeof(PostInfoViewComponent),
        typeof(PostAuthorBoxViewComponent),
        typeof(PostNavigationViewComponent),
        typeof(PostCommentsWidgetViewComponent),
        typeof(PostTermsViewComponent),
        typeof(SinglePostViewComponent),
        typeof(MenuAnchorViewComponent),
        typeof(RawHtmlViewComponent),
    ];

    /// <summary>
    /// The Select is deferred, so Describe runs only while the caller enumerates, and again on
    /// every enumeration, re-reading attributes and creating new descriptor instances each time. A
    /// missing attribute therefore surfaces during enumeration, after earlier descriptors have
    /// already been yielded.
    /// </summary>
    public IEnumerable<WidgetDescriptor> GetWidgets() =>
        ComponentTypes.Select(Describe);

    /// <summary>
    /// Turns one component type into its descriptor; the attribute is the only metadata source, and
    /// the type is stored as ComponentType.
    /// </summary>
    private static WidgetDescriptor Describe(Type componentType)
    {
        // The generic GetCustomAttribute also finds an attribute inherited from a base class and
        // throws AmbiguousMatchException if more than one applies; a null result becomes an
        // InvalidOperationException naming the type.
        var attribute = componentType.GetCustomAttribute<WidgetAttribute>()
            ?? throw new InvalidOperationException(
                $"Widget component {componentType} has no WidgetAttribute.");

        // DisplayName falls back to Name when the attribute leaves it null. The cache policy is
        // derived: with IsCacheable true and CacheDurationSeconds 300, the policy is enabled with
        // a five-minute TimeSpan and a null third argument; with IsCacheable false,
        // WidgetCachePolicy.None is used and the duration is ignored. A zero or negative duration
        // is passed through unchanged when caching is on.
        return new WidgetDescriptor
        {
            Name = attribute.Name,
            DisplayName = attribute.DisplayName ?? attribute.Name,
            Category = attribute.Category,
            Icon = attribute.Icon,
            SettingsType = attribute.SettingsType,
            SettingsProcessorType = attribute.SettingsProcessorType,
            ComponentType = componentType,
            RequiredPermission = attribute.RequiredPermission,
            CachePolicy = attribute.IsCacheable
                ? new WidgetCachePolicy(true, TimeSpan.FromSeconds(attribute.CacheDurationSeconds), null)
                : WidgetCachePolicy.None,
        };
    }
}

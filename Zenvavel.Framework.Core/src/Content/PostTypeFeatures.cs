namespace Zenvavel.Framework.Core.Content;

/// <summary>The editing features a post type offers.</summary>
[Flags]
public enum PostTypeFeatures
{
    None = 0,
    Title = 1 << 0,
    Content = 1 << 1,
    Excerpt = 1 << 2,
    FeaturedMedia = 1 << 3,
    Format = 1 << 4,
    Sticky = 1 << 5,
    Comments = 1 << 6,
    CustomFields = 1 << 7,
    Seo = 1 << 8,

    /// <summary>An author other than the creator may be assigned.</summary>
    Authorship = 1 << 9,
    All = Title | Content | Excerpt | FeaturedMedia | Format | Sticky | Comments | CustomFields | Seo | Authorship,
}

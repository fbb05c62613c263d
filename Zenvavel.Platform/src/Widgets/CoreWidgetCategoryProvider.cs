/*
 * Declares the fixed set of widget categories, each with a key, a localized display label, an icon
 * class and a sort order.
 */
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets;

internal sealed class CoreWidgetCategoryProvider : IWidgetCategoryProvider
{
    /// <summary>
    /// A new array is built on every call, and Order runs from 100 to 900 with gaps, so sorting by
    /// Order puts content (550) between site (500) and advanced (600).
    /// </summary>
    public IEnumerable<WidgetCategoryDescriptor> GetCategories() =>
    [
        new() { Name = "layout", DisplayName = "چیدمان", Icon = "ri-layout-grid-line", Order = 100 },
        new() { Name = "basic", DisplayName = "پایه", Icon = "ri-shapes-line", Order = 200 },
        new() { Name = "general", DisplayName = "عمومی", Icon = "ri-apps-2-line", Order = 300 },
        new() { Name = "media", DisplayName = "رسانه", Icon = "ri-image-line", Order = 400 },
        new() { Name = "site", DisplayName = "سایت", Icon = "ri-global-line", Order = 500 },
        new() { Name = "content", DisplayName = "مطالب پویا", Icon = "ri-article-line", Order = 550 },
        new() { Name = "advanced", DisplayName = "پیشرفته", Icon = "ri-code-s-slash-line", Order = 600 },
        new() { Name = "other", DisplayName = "سایر", Icon = "ri-more-line", Order = 900 },
    ];
}

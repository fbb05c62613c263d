/*
 * Defines the tabs widget: repeatable tab items, an older delimited multiline field and display
 * choices. ParseItems uses the items that have a non-blank title. Only when none exist does it
 * turn the Panels text into tabs through WidgetBlockParser. The widget names TabsSettingsProcessor
 * as its settings processor, and the view component passes the settings to its view unchanged.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Tabs;

public sealed record TabPanel(string Title, string Html);

public sealed class TabItem
{
    [Required]
    [StringLength(200)]
    [Display(Name = "عنوان تب")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Title { get; set; } = string.Empty;

    [StringLength(200)]
    [Display(Name = "توضیح کوتاه زیر عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Hint { get; set; }

    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 30)]
    public string? Icon { get; set; }

    [Display(Name = "محتوا")]
    [WidgetField(WidgetFieldKind.RichText, Order = 40, Rows = 6)]
    public string Html { get; set; } = string.Empty;

    /// <summary>
    /// This is kept as free text; ResolvedBlockId turns it into a usable id.
    /// </summary>
    [StringLength(64)]
    [Display(Name = "یا: بلوک آماده")]
    [WidgetField(WidgetFieldKind.Block, Order = 50, Source = "platform.block")]
    public string? BlockId { get; set; }

    /// <summary>
    /// A missing or malformed value gives null, and so does Guid.Empty. This means an all-zero id
    /// never counts as a chosen block.
    /// </summary>
    public Guid? ResolvedBlockId => Guid.TryParse(BlockId, out var id) && id != Guid.Empty ? id : null;
}

public sealed class TabsSettings
{
    /// <summary>
    /// The editor allows at most 24 entries and labels each one by its Title.
    /// </summary>
    [Display(Name = "تب‌ها")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "تب", AddLabel = "افزودن تب", ItemTitleField = nameof(TabItem.Title), MaxItems = 24)]
    public List<TabItem> Items { get; set; } = [];

    [Display(Name = "تب‌ها (قالب قدیمی: جداکنندهٔ ---)")]
    [WidgetField(WidgetFieldKind.MultilineText, Order = 20, Rows = 5)]
    public string? Panels { get; set; }
    
    [RegularExpression("^(tabs|pills|underline|cards)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "tabs:کلاسیک|pills:قرصی|underline:زیرخط|cards:کارتی")]
    public string Style { get; set; } = "pills";
    
    [RegularExpression("^(horizontal|vertical)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "horizontal:افقی|vertical:عمودی")]
    public string Layout { get; set; } = "horizontal";

    /// <summary>
    /// start is labelled right and end left, which fits a right-to-left page.
    /// </summary>
    [RegularExpression("^(start|center|end|stretch)$")]
    [Display(Name = "تراز عنوان‌ها")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "start:راست|center:وسط|end:چپ|stretch:کشیده")]
    public string Alignment { get; set; } = "start";

    [Display(Name = "امکان پیمایش افقی عنوان‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool ScrollTabs { get; set; } = true;

    public IReadOnlyList<TabItem> ParseItems()
    {
        // Items can be null after binding, so the code falls back to an empty list. Items with a
        // blank title are dropped rather than rendered.
        var items = Items?.Where(item => !string.IsNullOrWhiteSpace(item.Title)).ToList() ?? [];
        // Legacy panels become items with only Title and Html set, so Hint, Icon and BlockId stay
        // empty. For example, two titled Items make Panels ignored entirely, while zero titled
        // Items make Panels the only source.
        return items.Count > 0 ? items : WidgetBlockParser.Parse(Panels).Select(panel => new TabItem { Title = panel.Title, Html = panel.Html }).ToList();
    }
}

[ViewComponent(Name = "tabs")]
[Widget("tabs", DisplayName = "تب‌ها", Category = "general", Icon = "ri-layout-top-2-line", SettingsType = typeof(TabsSettings), SettingsProcessorType = typeof(TabsSettingsProcessor), IsCacheable = true)]
public sealed class TabsViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(TabsSettings settings) => View(settings);
}

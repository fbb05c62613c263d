/*
 * Defines the accordion widget: an item type, a settings model and a view component that renders
 * the settings. The WidgetField attributes set how each property is edited, and the
 * data-annotation attributes limit what it may hold. ParseItems picks the panels that are in
 * effect, using the structured Items list and falling back to the legacy Panels text. ParsePanels
 * turns that result into TabPanel values for the view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Tabs;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Accordion;

public sealed class AccordionItem
{
    [Required, StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Title { get; set; } = string.Empty;

    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 20)]
    public string? Icon { get; set; }

    [Display(Name = "محتوا")]
    [WidgetField(WidgetFieldKind.RichText, Order = 30, Rows = 5)]
    public string Html { get; set; } = string.Empty;

    [StringLength(64)]
    [Display(Name = "یا: بلوک آماده")]
    [WidgetField(WidgetFieldKind.EntityPicker, Order = 35, Source = "platform.block")]
    public string? BlockId { get; set; }

    /// <summary>
    /// A BlockId that is null, empty or not a GUID, or one that parses to Guid.Empty, yields null.
    /// Only a real GUID string produces a value.
    /// </summary>
    public Guid? ResolvedBlockId =>
        Guid.TryParse(BlockId, out var blockId) && blockId != Guid.Empty ? blockId : null;

    [Display(Name = "از ابتدا باز باشد")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool Open { get; set; }
}

public sealed class AccordionSettings
{
    // The original block text format. Kept as a fallback for content authored before the
    // structured Items list existed; new content is edited through Items.
    [Display(Name = "بخش‌ها (قالب قدیمی: جداکنندهٔ ---)")]
    [WidgetField(WidgetFieldKind.MultilineText, Order = 20, Rows = 5)]
    public string? Panels { get; set; }

    [Display(Name = "بخش‌ها")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10,
        ItemLabel = "بخش", AddLabel = "افزودن بخش", ItemTitleField = nameof(AccordionItem.Title), MaxItems = 40)]
    public List<AccordionItem> Items { get; set; } = [];

    [Display(Name = "باز بودن مورد اول")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool OpenFirst { get; set; } = true;

    [Display(Name = "فقط یک مورد باز بماند")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool CloseOthers { get; set; } = true;

    /// <summary>
    /// The anchored pattern allows exactly these four names, and they match the keys in the Options
    /// string. Any other value fails validation.
    /// </summary>
    [RegularExpression(@"^(bordered|separated|plain|cards)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "bordered:کادردار|separated:با خط جداکننده|plain:ساده|cards:کارتی")]
    public string Variant { get; set; } = "bordered";

    [RegularExpression(@"^(chevron|plus|arrow)$")]
    [Display(Name = "نشانهٔ باز/بسته")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "chevron:فلش|plus:به‌علاوه|arrow:پیکان")]
    public string Marker { get; set; } = "chevron";

    // The effective panels: the structured items when authored, otherwise the legacy block text.
    public IReadOnlyList<AccordionItem> ParseItems()
    {
        // Items with a blank or whitespace-only Title are dropped, and a null Items list becomes
        // an empty one. For example, entries titled "FAQ" and "  " leave one item.
        var items = Items?.Where(item => !string.IsNullOrWhiteSpace(item.Title)).ToList() ?? [];
        // The legacy text is used only when no titled item is left, so one titled item in Items
        // hides Panels completely.
        if (items.Count == 0)
        {
            // Parsed legacy panels carry only Title and Html, so their Icon and BlockId are null
            // and Open is false.
            items = WidgetBlockParser.Parse(Panels)
                .Select(panel => new AccordionItem { Title = panel.Title, Html = panel.Html })
                .ToList();
        }
        return items;
    }

    // The legacy projection, for the existing view.
    public IReadOnlyList<TabPanel> ParsePanels()
    {
        var panels = new List<TabPanel>();
        // Each effective item becomes one TabPanel built from its title and HTML. Icon, BlockId
        // and Open do not pass through this projection.
        panels.AddRange(ParseItems().Select(item => new TabPanel(item.Title, item.Html)));
        return panels;
    }
}

[ViewComponent(Name = "accordion")]
[Widget("accordion",
    DisplayName = "آکاردئون", Category = "general", Icon = "ri-menu-unfold-line",
    SettingsType = typeof(AccordionSettings),
    SettingsProcessorType = typeof(AccordionSettingsProcessor),
    IsCacheable = true)]
public sealed class AccordionViewComponent : ViewComponent
{
    /// <summary>
    /// The settings go straight to the default view with no extra work here.
    /// </summary>
    public IViewComponentResult Invoke(AccordionSettings settings) => View(settings);
}

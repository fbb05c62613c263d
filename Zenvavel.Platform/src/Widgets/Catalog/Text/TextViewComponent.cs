using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Text;

/// <summary>
/// The block's settings. Filtering is not the property's job: sanitization runs on the way out, in
/// <see cref="Services.TextSettingsProcessor"/>.
/// </summary>
public sealed class TextSettings
{
    /// <summary>
    /// Stored unfiltered; sanitization happens in the settings processor when the block is
    /// rendered, so this value must not be trusted as safe HTML on its own.
    /// </summary>
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.RichText, Order = 10, Rows = 8)]
    public string Html { get; set; } = string.Empty;
}

/// <summary>
/// A free HTML block; content comes from the rich-text editor. Cacheable, because the same content
/// renders for every visitor.
/// </summary>
[ViewComponent(Name = "text")]
[Widget("text", DisplayName = "ویرایشگر متن", Category = "basic", Icon = "ri-text",
    SettingsType = typeof(TextSettings),
    SettingsProcessorType = typeof(TextSettingsProcessor),
    IsCacheable = true)]
public sealed class TextViewComponent : ViewComponent
{
    /// <summary>
    /// The settings object itself is the view model, since the block needs nothing resolved at
    /// render time.
    /// </summary>
    public IViewComponentResult Invoke(TextSettings settings) => View(settings);
}

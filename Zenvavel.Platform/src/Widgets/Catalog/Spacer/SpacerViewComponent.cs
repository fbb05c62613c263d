/*
 * Defines the spacer widget: a single size setting limited to five keys, and a view component that
 * passes the bound settings straight to its view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Spacer;

public sealed class SpacerSettings
{
    /// <summary>
    /// The pattern matches the Select option keys. Any other value fails validation, and md is used
    /// when nothing was set.
    /// </summary>
    [RegularExpression("^(xs|sm|md|lg|xl)$")]
    [Display(Name = "فاصله")]
    [WidgetField(WidgetFieldKind.Select, Order = 10, Options = "xs:خیلی کم|sm:کم|md:متوسط|lg:زیاد|xl:خیلی زیاد")]
    public string Size { get; set; } = "md";
}

[ViewComponent(Name = "spacer")]
[Widget("spacer", DisplayName = "فاصله", Category = "basic", Icon = "ri-space", SettingsType = typeof(SpacerSettings), IsCacheable = true)]
public sealed class SpacerViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(SpacerSettings settings) => View(settings);
}

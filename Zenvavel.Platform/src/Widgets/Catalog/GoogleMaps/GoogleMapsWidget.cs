/*
 * Defines the map widget. Its settings hold a place query, zoom and height, and the view component
 * passes them unchanged as the view model, where BuildEmbedUrl turns them into an embed address.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.GoogleMaps;

public sealed class GoogleMapsSettings
{
    [Required]
    [StringLength(300)]
    [Display(Name = "نشانی یا مختصات")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Query { get; set; } = "Tehran";

    [Range(1, 20)]
    [Display(Name = "بزرگ‌نمایی")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int Zoom { get; set; } = 13;

    [Range(120, 1200)]
    [Display(Name = "ارتفاع (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 30)]
    public int HeightPx { get; set; } = 360;

    /// <summary>Builds an HTTPS maps URL from stored admin input (never exposes an API key in the database).</summary>
    public string BuildEmbedUrl()
    {
        // The query is percent-encoded and a null query becomes an empty q. Zoom is clamped even
        // if validation was skipped, so Zoom 25 gives z=20, and Query "Azadi Square" gives
        // q=Azadi%20Square. HeightPx is not part of the URL.
        return $"https://www.google.com/maps?q={Uri.EscapeDataString(Query ?? string.Empty)}&z={Math.Clamp(Zoom, 1, 20)}&output=embed";
    }
}

[ViewComponent(Name = "google-maps")]
[Widget(
    type: "googleMaps",
    DisplayName = "نقشه",
    Category = "media",
    Icon = "ri-map-pin-line",
    SettingsType = typeof(GoogleMapsSettings),
    IsCacheable = true)]
public sealed class GoogleMapsViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(GoogleMapsSettings settings)
    {
        return View(settings);
    }
}

using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PricingTable;

/// <summary>
/// Renders the "pricingTable" widget; its icons and button link pass PricingTableSettingsProcessor first.
/// </summary>
[ViewComponent(Name = "pricing-table")]
[Widget("pricingTable", DisplayName = "جدول قیمت", Category = "general", Icon = "ri-price-tag-2-line",
    SettingsType = typeof(PricingTableSettings),
    SettingsProcessorType = typeof(PricingTableSettingsProcessor),
    IsCacheable = true)]
public sealed class PricingTableViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(PricingTableSettings settings) => View(settings);
}

/*
 * Registers the list group widget as cacheable with ListGroupSettings and
 * ListGroupSettingsProcessor, then renders whatever settings it receives straight into its default
 * view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ListGroup;

[Widget(
    "listGroup",
    DisplayName = "فهرست ردیفی",
    Category = "general",
    Icon = "ri-list-unordered",
    SettingsType = typeof(ListGroupSettings),
    SettingsProcessorType = typeof(ListGroupSettingsProcessor),
    IsCacheable = true)]
[ViewComponent(Name = "list-group")]
public sealed class ListGroupViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(ListGroupSettings settings)
        => View(settings);
}

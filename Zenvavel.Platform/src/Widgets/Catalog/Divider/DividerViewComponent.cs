/*
 * Renders the divider widget by handing its line style and spacing settings unchanged to the view,
 * with no lookup or change here.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using System.ComponentModel;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Divider;

[ViewComponent(Name = "divider")]
[Widget(
	"divider",
	DisplayName = "جداکننده",
	Category = "basic",
	Icon = "ri-separator",
	SettingsType = typeof(DividerSettings),
	IsCacheable = true)]
public sealed class DividerViewComponent : ViewComponent
{
	public IViewComponentResult Invoke(DividerSettings settings)
	{
		return View(settings);
	}

}

/*
 * Renders the counter widget by passing its settings straight to the view; nothing is looked up or
 * changed here.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using System.ComponentModel;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Counter;

[ViewComponent(Name = "counter")]
[Widget(
	"counter",
	DisplayName = "شمارنده",
	Category = "general",
	Icon = "ri-numbers-line",
	SettingsType = typeof(CounterSettings),
	IsCacheable = true)]
public sealed class CounterViewComponent : ViewComponent
{
	public IViewComponentResult Invoke(CounterSettings settings)
	{
		return View(settings);
	}

}

/*
 * Registers the search form as a cacheable widget under the key searchForm and the component name
 * search-form, naming a settings processor type. Its settings are rendered through the default
 * view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SearchForm;

[ViewComponent(Name = "search-form")]
[Widget(
    "searchForm",
    DisplayName = "جست‌وجو",
    Category = "site",
    Icon = "ri-search-line",
    SettingsType = typeof(SearchFormSettings),
    SettingsProcessorType = typeof(Features.Widgets.Services.SearchFormSettingsProcessor),
    IsCacheable = true)]
public sealed class SearchFormViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(SearchFormSettings settings) => View(settings);
}

/*
 * Defines the form widget. Its settings name a form by id, and the view component resolves that id
 * through a registered form provider, then hands the settings and the found definition to the
 * view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Form;

public sealed class FormSettings : IWidgetCacheTags
{
    [Display(Name = "شناسهٔ فرم")]
    [WidgetField(WidgetFieldKind.FormSelect, Order = 10)]
    public Guid? FormId { get; set; }

    [StringLength(300)]
    [Display(Name = "عنوان فرم")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Title { get; set; }

    public IReadOnlyList<string> GetCacheTags()
    {
        // A chosen form yields one tag such as form:{guid}, and no form yields an empty list.
        return FormId is { } formId ? [$"form:{formId}"] : [];
    }
}

public sealed record FormWidgetViewModel(FormSettings Settings, WidgetFormDefinition? Definition);

[ViewComponent(Name = "form-widget")]
[Widget(
    type: "form",
    DisplayName = "فرم",
    Category = "site",
    Icon = "ri-survey-line",
    SettingsType = typeof(FormSettings))]
public sealed class FormWidgetViewComponent(IEnumerable<IWidgetFormProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(FormSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only the first injected provider is consulted. The definition stays null when no
        // provider is registered, no FormId is set, or the lookup finds nothing.
        var provider = providers.FirstOrDefault();
        var definition = provider is not null && settings.FormId is { } formId
            ? await provider.FindAsync(formId)
            : null;

        return View(new FormWidgetViewModel(settings, definition));
    }
}

/*
 * Wires the widget subsystem into dependency injection. The widget and category providers and the
 * HTML sanitizer are singletons, the embed origin provider is added through
 * AddMediaSourceProvider, and each settings processor is registered as a scoped service under its
 * concrete type.
 */
using Zenvavel.Framework.Core.Security.ContentSecurity;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Composition;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets;

/// <summary>
/// Registers the widget subsystem.
/// </summary>
internal sealed class WidgetsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Both providers hold only static data, so one instance serves the whole application.
        zenvavel.Services.AddSingleton<IWidgetProvider, CoreWidgetProvider>();
        zenvavel.Services.AddSingleton<IWidgetCategoryProvider, CoreWidgetCategoryProvider>();
        zenvavel.Services.AddMediaSourceProvider<CoreEmbedMediaSourceProvider>();
        // A single sanitizer instance is shared by every scoped processor that takes it in its
        // constructor, and those processors cannot be built unless it is registered here.
        zenvavel.Services.AddSingleton<WidgetHtmlSanitizer>();
        // Processors are registered by concrete type, not as IWidgetSettingsProcessor, which
        // matches the concrete SettingsProcessorType that CoreWidgetProvider copies from each
        // widget's attribute; a type named there but missing here cannot be resolved from the
        // container.
        zenvavel.Services.AddScoped<TextSettingsProcessor>();
        zenvavel.Services.AddScoped<HeroSettingsProcessor>();
        zenvavel.Services.AddScoped<ButtonSettingsProcessor>();
        zenvavel.Services.AddScoped<IconSettingsProcessor>();
        zenvavel.Services.AddScoped<IconBoxSettingsProcessor>();
        zenvavel.Services.AddScoped<ImageBoxSettingsProcessor>();
        zenvavel.Services.AddScoped<AlertSettingsProcessor>();
        zenvavel.Services.AddScoped<TabsSettingsProcessor>();
        zenvavel.Services.AddScoped<AccordionSettingsProcessor>();
        zenvavel.Services.AddScoped<HeadingSettingsProcessor>();
        zenvavel.Services.AddScoped<SiteLogoSettingsProcessor>();
        zenvavel.Services.AddScoped<MenuWidgetSettingsProcessor>();
        zenvavel.Services.AddScoped<SearchFormSettingsProcessor>();
        zenvavel.Services.AddScoped<BadgeSettingsProcessor>();
        zenvavel.Services.AddScoped<IconListSettingsProcessor>();
        zenvavel.Services.AddScoped<CardSettingsProcessor>();
        zenvavel.Services.AddScoped<FigureSettingsProcessor>();
        zenvavel.Services.AddScoped<ListGroupSettingsProcessor>();
        zenvavel.Services.AddScoped<QuoteSettingsProcessor>();
        zenvavel.Services.AddScoped<SocialIconsSettingsProcessor>();
        zenvavel.Services.AddScoped<NoticeBarSettingsProcessor>();
        zenvavel.Services.AddScoped<BreadcrumbSettingsProcessor>();
        zenvavel.Services.AddScoped<BackToTopSettingsProcessor>();
        zenvavel.Services.AddScoped<CarouselSettingsProcessor>();
        zenvavel.Services.AddScoped<TestimonialsSettingsProcessor>();
        zenvavel.Services.AddScoped<PricingTableSettingsProcessor>();
        zenvavel.Services.AddScoped<CallToActionSettingsProcessor>();
    }
}

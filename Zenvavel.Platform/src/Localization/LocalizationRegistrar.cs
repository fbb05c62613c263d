/*
 * Wires up the localization feature in two stages. Permission definitions, admin menu entries, the
 * translation portable-resource provider, platform translation strings and the translations
 * embedded in this assembly under "Translations" are always added. The culture context, language
 * and translation services, the database translation source, the portable handler and the language
 * seeder are added only after the connection-string check passes. The menu's RequiredPermission
 * keys match the keys that LanguagePermissionProvider defines, so each menu entry is gated by one
 * of those two permissions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Platform.Features.Localization.Services;

namespace Zenvavel.Platform.Features.Localization;

/// <summary>
/// Yields both permissions under the "Localization" group; the menu items in
/// LanguageAdminMenuProvider refer to these exact keys.
/// </summary>
internal sealed class LanguagePermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        yield return new PermissionDefinition("admin.languages.manage", "Manage languages", "Localization");
        yield return new PermissionDefinition("admin.translations.manage", "Manage UI translations", "Localization");
    }
}

internal sealed class LanguageAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        // A single parent entry with id "system-config" (order 750) that holds two children,
        // languages (order 40) and translations (order 50), each pointing to its admin URL.
        yield return new AdminMenuItem
        {
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children =
            [
                new AdminMenuItem
                {
                    Id = "languages",
                    DisplayName = "زبان‌ها",
                    Icon = "bi-translate",
                    Url = "/admin/languages",
                    Order = 40,
                    RequiredPermission = "admin.languages.manage"
                },
                new AdminMenuItem
                {
                    Id = "translations",
                    DisplayName = "ترجمه‌ها",
                    Icon = "bi-chat-square-text",
                    Url = "/admin/translations",
                    Order = 50,
                    RequiredPermission = "admin.translations.manage"
                }
            ]
        };
    }
}

internal sealed class LocalizationRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // These five registrations come before the connection-string check, so the providers,
        // strings and embedded translations exist even when no database is configured.
        zenvavel.Services.AddSingleton<IPermissionProvider, LanguagePermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, LanguageAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IPortableResourceProvider, TranslationPortableResourceProvider>();
        zenvavel.Services.AddTranslationStrings<PlatformTranslationStringProvider>();
        zenvavel.Services.AddZenvavelTranslations(typeof(LocalizationRegistrar).Assembly, "Translations");

        // سرویس‌های زبان و ترجمه به پایگاه‌داده وابسته‌اند؛ بدون رشتهٔ اتصال ثبت نمی‌شوند.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            // When the "zenvavel" connection string is missing or blank, none of the
            // database-backed language and translation services below are registered, so anything
            // that resolves them will fail.
            return;
        }

        // Scoped, so each request or DI scope gets its own culture context, LanguageService and
        // TranslationService.
        zenvavel.Services.AddScoped<ICultureContext, CultureContext>();
        zenvavel.Services.AddScoped<LanguageService>();
        // The seeder runs as a hosted service at host startup, and it is registered only when the
        // database services are.
        zenvavel.Services.AddHostedService<LanguageSeederHostedService>();
        zenvavel.Services.AddTranslationSource<DatabaseTranslationSource>();
        zenvavel.Services.AddScoped<TranslationService>();
        zenvavel.Services.AddScoped<IPortableResourceHandler, TranslationPortableHandler>();
    }
}

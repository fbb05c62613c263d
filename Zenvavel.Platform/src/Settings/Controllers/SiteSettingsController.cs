/*
 * Edits the site-wide settings, including per-language translations for every non-default culture.
 * Before any render, PrepareTranslations gives each non-default language a translation slot and
 * exposes those languages to the view. Before saving, the fields this form does not edit are
 * copied over from the stored record, and blank translations are dropped. A successful save is
 * logged, and the "site:metadata" cache tag is evicted so cached output picks up the change.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Caching;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Admin;

namespace Zenvavel.Platform.Features.Settings.Controllers;

[Area("Admin")]
[Route("admin/settings/site")]
[RequirePermission(AdminPermissions.SettingsManage)]
[Guide("admin.settings.site")]
public sealed class SiteSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly IActivityLogger activityLogger;
    private readonly ICacheTagInvalidator cacheInvalidator;
    private readonly ICultureContext cultures;

    public SiteSettingsController(ISettingsService settings, IActivityLogger activityLogger, ICacheTagInvalidator cacheInvalidator, ICultureContext cultures)
    {
        this.settings = settings;
        this.activityLogger = activityLogger;
        this.cacheInvalidator = cacheInvalidator;
        this.cultures = cultures;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var value = await this.settings.GetAsync<SiteSettings>();
        PrepareTranslations(value);
        return View(value);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(SiteSettings input)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (!ModelState.IsValid)
        {
            // Translation slots are rebuilt here as well, so the redisplayed form still has an
            // input for every non-default language.
            PrepareTranslations(input);
            return View(input);
        }

        // The auth-screen picture and copyright text are not edited by this
        // form; preserve the stored values.
        var current = await this.settings.GetAsync<SiteSettings>();
        input.AdminAuthCoverImageUrl = current.AdminAuthCoverImageUrl;
        input.CopyrightText = current.CopyrightText;
        // Normalisation runs only on input that is about to be saved; a rendered form keeps its
        // empty slots.
        NormalizeTranslations(input);

        var saved = await this.settings.SaveAsync(input);
        if (saved.IsFailure)
        {
            ModelState.AddModelError(string.Empty, saved.Error.Message);
            PrepareTranslations(input);
            return View(input);
        }

        await this.activityLogger.LogAsync("settings.updated", nameof(Settings), SiteSettings.SettingsKey);
        // Eviction happens only after a successful save, so a failed save leaves the cached
        // metadata in place.
        await this.cacheInvalidator.EvictAsync(new[] { "site:metadata" });
        TempData["Success"] = "تنظیمات سایت ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    private void PrepareTranslations(SiteSettings value)
    {
        // Keys compare ordinally here, while Find matches codes case-insensitively. A stored "FA"
        // therefore fills the "fa" slot, and because "FA" is not an ordinal match for "fa", it is
        // also carried over under its own key by the loop below.
        var translations = new Dictionary<string, SiteSettingsTranslation>(StringComparer.Ordinal);
        foreach (var language in this.cultures.Languages)
        {
            if (!language.IsDefault)
            {
                // A language with no stored translation gets a blank one, so the view always has
                // something to bind.
                translations[language.Code] = Find(value.Translations, language.Code) ?? new SiteSettingsTranslation();
            }
        }

        // Preserve already stored values for languages not listed above.
        foreach (var (code, translation) in value.Translations)
        {
            // Slots for configured languages take precedence; stored entries under any other code
            // are carried through unchanged.
            if (!translations.ContainsKey(code))
            {
                translations[code] = translation;
            }
        }

        value.Translations = translations;
        // The view receives the non-default languages separately, because the dictionary can also
        // hold codes that are not configured.
        ViewData["SiteTranslationLanguages"] = this.cultures.Languages
            .Where(language => !language.IsDefault)
            .ToList();
    }

    private static void NormalizeTranslations(SiteSettings input)
        => input.Translations = input.Translations
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Key) && !entry.Value.IsEmpty)
            .ToDictionary(entry => entry.Key.Trim(), entry => entry.Value, StringComparer.Ordinal);

    private static SiteSettingsTranslation? Find(
        Dictionary<string, SiteSettingsTranslation> translations,
        string code)
    {
        foreach (var (key, value) in translations)
        {
            // The first case-insensitive match in enumeration order wins, and null means the code
            // has no stored translation.
            if (string.Equals(key, code, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }
}

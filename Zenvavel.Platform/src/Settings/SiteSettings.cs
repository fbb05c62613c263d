using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings;

/// <summary>
/// تنظیمات پایهٔ هویت سایت.
/// </summary>
public sealed class SiteSettings : ISettings
{
    /// <summary>
    /// Storage key under which these settings are read and saved; renaming it would leave
    /// previously saved values unread.
    /// </summary>
    public static string SettingsKey => "platform.site";

    [Required]
    [StringLength(128)]
    [Display(Name = "نام سایت")]
    public string SiteName { get; set; } = "Zenvavel";

    [StringLength(256)]
    [Display(Name = "شعار سایت")]
    public string? Tagline { get; set; }

    [StringLength(512)]
    [Display(Name = "نشانی لوگو")]
    public string? LogoUrl { get; set; }

    [StringLength(1024)]
    [Display(Name = "تصویر کاور صفحات ورود")]
    public string? AdminAuthCoverImageUrl { get; set; }

    [Required]
    [StringLength(256)]
    [Display(Name = "متن کپی‌رایت")]
    public string CopyrightText { get; set; } = "© {year} {site}. تمامی حقوق محفوظ است.";

    [EmailAddress]
    [StringLength(256)]
    [Display(Name = "ایمیل مدیر سایت")]
    public string? AdminEmail { get; set; }

    [Required]
    [Display(Name = "زبان پیش‌فرض")]
    public string DefaultCulture { get; set; } = "fa-IR";

    [Display(Name = "نشانی سایت (www)")]
    public WwwPreference WwwPreference { get; set; }

    /// <summary>
    /// ترجمه‌های محتوایی سایت بر اساس برچسب فرهنگ؛ کلید فرهنگ پیش‌فرض
    /// هرگز ترجمه نمی‌گیرد و از فیلدهای اصلی پایین می‌آید.
    /// </summary>
    public Dictionary<string, SiteSettingsTranslation> Translations { get; set; } =
        new();

    /// <summary>
    /// متن‌های هویت سایت برای فرهنگ داده‌شده؛ نبود ترجمه هر فیلد،
    /// پشتیبان پیش‌فرض را برمی‌گرداند. فرهنگ پیش‌فرض سایت ترجمه
    /// ندارد.
    /// </summary>
    public SiteIdentityText ForCulture(string? culture)
    {
        // A missing translation gives null here, so every field below falls back to the main
        // value.
        SiteSettingsTranslation? translation = FindTranslation(culture);

        return new SiteIdentityText(
            Pick(translation?.SiteName, SiteName),
            PickOptional(translation?.Tagline, Tagline),
            Pick(translation?.CopyrightText, CopyrightText));
    }

    private SiteSettingsTranslation? FindTranslation(string? culture)
    {
        // Null, blank, or the default culture in any casing skips the translations, so an entry
        // stored under the default culture key is never used.
        if (string.IsNullOrWhiteSpace(culture)
            || string.Equals(culture, DefaultCulture, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A linear scan with case-insensitive comparison, so "en-us" finds a key stored as "en-US"
        // whatever comparer the dictionary has.
        foreach ((string key, SiteSettingsTranslation translation) in Translations)
        {
            if (string.Equals(key, culture, StringComparison.OrdinalIgnoreCase))
            {
                return translation;
            }
        }

        return null;
    }

    /// <summary>
    /// A blank translation counts as missing; a used translation is trimmed, but the fallback is
    /// returned as stored.
    /// </summary>
    private static string Pick(string? translated, string fallback) =>
        string.IsNullOrWhiteSpace(translated) ? fallback : translated.Trim();

    private static string? PickOptional(string? translated, string? fallback) =>
        string.IsNullOrWhiteSpace(translated) ? fallback : translated.Trim();
}

/// <summary>
/// ترجمه متن‌های هویت سایت برای یک فرهنگ؛ فیلد خالی یعنی استفاده از
/// مقدار پیش‌فرضِ خودِ سایت برای همان فرهنگ.
/// </summary>
public sealed class SiteSettingsTranslation
{
    [StringLength(128)]
    [Display(Name = "نام سایت")]
    public string? SiteName { get; set; }

    [StringLength(256)]
    [Display(Name = "شعار سایت")]
    public string? Tagline { get; set; }

    [StringLength(256)]
    [Display(Name = "متن کپی‌رایت")]
    public string? CopyrightText { get; set; }

    /// <summary>
    /// True when all three fields are blank, i.e. the translation would change nothing in
    /// ForCulture.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(SiteName)
        && string.IsNullOrWhiteSpace(Tagline)
        && string.IsNullOrWhiteSpace(CopyrightText);
}

/// <summary>
/// متن‌های هویت سایت پس از جایگزینی هر فیلد خالیِ ترجمه با پیش‌فرض.
/// </summary>
public sealed record SiteIdentityText(
    string SiteName,
    string? Tagline,
    string CopyrightText);

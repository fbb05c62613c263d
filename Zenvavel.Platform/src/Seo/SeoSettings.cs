/*
 * Holds the SEO configuration stored under a fixed settings key, along with its defaults,
 * attribute limits and cross-field checks. The attributes cover lengths, required values and the
 * sitemap page size range. Validate adds rules that attributes cannot express: title templates
 * must carry a placeholder, URLs must have acceptable shapes, the identity type is restricted, and
 * robots rules must not contain a NUL character. The private URL helpers return true for null or
 * blank input, so both URL settings are optional.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Seo;

public sealed class SeoSettings : ISettings, IValidatableObject
{
    public static string SettingsKey
        => "platform.seo";

    [Required]
    [StringLength(8)]
    [Display(Name = "جداکننده عنوان")]
    public string TitleSeparator { get; set; } = "—";

    [Required]
    [StringLength(400)]
    [Display(Name = "الگوی عنوان پیش‌فرض")]
    public string DefaultTitleTemplate { get; set; } = "%title% %sep% %sitename%";

    [Required]
    [StringLength(400)]
    [Display(Name = "الگوی عنوان مطالب")]
    public string PostTitleTemplate { get; set; } = "%title% %sep% %sitename%";

    [Required]
    [StringLength(400)]
    [Display(Name = "الگوی عنوان برگه‌ها")]
    public string PageTitleTemplate { get; set; } = "%title% %sep% %sitename%";

    [Required]
    [StringLength(400)]
    [Display(Name = "الگوی عنوان آرشیوها")]
    public string ArchiveTitleTemplate { get; set; } = "%title% %sep% %sitename%";

    [Required]
    [StringLength(400)]
    [Display(Name = "الگوی عنوان صفحه اصلی")]
    public string HomeTitleTemplate { get; set; } = "%sitename% %sep% %tagline%";

    [StringLength(1000)]
    [Display(Name = "نشانی اصلی سایت")]
    public string? CanonicalBaseUrl { get; set; }

    [StringLength(400)]
    [Display(Name = "عنوان صفحه اصلی")]
    public string? HomeTitle { get; set; }

    [StringLength(1000)]
    [Display(Name = "توضیح متای صفحه اصلی")]
    public string? HomeDescription { get; set; }

    [Display(Name = "اجازه نمایه‌سازی سایت توسط موتورهای جست‌وجو")]
    public bool AllowSearchEngines { get; set; } = true;

    [StringLength(1000)]
    [Display(Name = "تصویر اجتماعی پیش‌فرض")]
    public string? DefaultSocialImageUrl { get; set; }

    [Display(Name = "فعال‌سازی Open Graph")]
    public bool EnableOpenGraph { get; set; } = true;

    [Display(Name = "فعال‌سازی کارت‌های X (Twitter)")]
    public bool EnableTwitterCards { get; set; } = true;

    [StringLength(64)]
    [Display(Name = "حساب X سایت")]
    public string? TwitterSite { get; set; }

    [Display(Name = "فعال‌سازی داده‌های ساختاریافته JSON-LD")]
    public bool EnableStructuredData { get; set; } = true;

    [StringLength(32)]
    [Display(Name = "نوع هویت سایت")]
    public string OrganizationType { get; set; } = "Organization";

    [StringLength(256)]
    [Display(Name = "نام سازمان یا شخص")]
    public string? OrganizationName { get; set; }

    [Display(Name = "فعال‌سازی نقشه سایت XML")]
    public bool EnableSitemap { get; set; } = true;

    [Range(100, 50000)]
    [Display(Name = "تعداد نشانی در هر فایل نقشه سایت")]
    public int SitemapPageSize { get; set; } = 10000;

    [Display(Name = "برگه‌ها در نقشه سایت")]
    public bool IncludePagesInSitemap { get; set; } = true;

    [Display(Name = "مطالب در نقشه سایت")]
    public bool IncludePostsInSitemap { get; set; } = true;

    [Display(Name = "دسته‌ها در نقشه سایت")]
    public bool IncludeCategoriesInSitemap { get; set; } = true;

    [Display(Name = "برچسب‌ها در نقشه سایت")]
    public bool IncludeTagsInSitemap { get; set; } = true;

    [Display(Name = "نویسندگان در نقشه سایت")]
    public bool IncludeAuthorsInSitemap { get; set; }

    [StringLength(2000)]
    [Display(Name = "منابع خاموش‌شدهٔ نقشه سایت")]
    public string? DisabledSitemapSources { get; set; }

    [Display(Name = "noindex برای نتایج جست‌وجوی داخلی")]
    public bool NoIndexSearchResults { get; set; } = true;

    [Display(Name = "noindex برای آرشیو نویسندگان")]
    public bool NoIndexAuthorArchives { get; set; }

    [StringLength(8000)]
    [Display(Name = "قواعد تکمیلی robots.txt")]
    public string? AdditionalRobotsRules { get; set; }

    /// <summary>
    /// Errors are yielded lazily, so the checks run only as the caller enumerates; one settings
    /// object can produce at most five results.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        var templates = new[]
        {
            DefaultTitleTemplate,
            PostTitleTemplate,
            PageTitleTemplate,
            ArchiveTitleTemplate,
            HomeTitleTemplate,
        };

        // Templates are checked in a fixed order, and the loop stops at the first one lacking both
        // %title% and %sitename%. At most one general error is reported, with no member name.
        // "%sitename% %sep% %tagline%" passes, while "%tagline%" alone fails.
        foreach (var template in templates)
        {
            if (!template.Contains("%title%", StringComparison.OrdinalIgnoreCase) &&
                !template.Contains("%sitename%", StringComparison.OrdinalIgnoreCase))
            {
                yield return new ValidationResult(
                    "هر الگوی عنوان باید حداقل شامل %title% یا %sitename% باشد.");
                break;
            }
        }

        if (!IsCanonicalBaseUrl(CanonicalBaseUrl))
        {
            yield return new ValidationResult(
                "نشانی اصلی سایت باید یک URL کامل HTTP/HTTPS باشد.",
                [nameof(CanonicalBaseUrl)]);
        }

        if (!IsAbsoluteOrRelativeUrl(DefaultSocialImageUrl))
        {
            yield return new ValidationResult(
                "نشانی تصویر اجتماعی معتبر نیست.",
                [nameof(DefaultSocialImageUrl)]);
        }

        // The pattern compares exactly and case-sensitively, so "person" is rejected while
        // "Person" is accepted.
        if (OrganizationType is not "Organization" and not "Person")
        {
            yield return new ValidationResult(
                "نوع هویت سایت معتبر نیست.",
                [nameof(OrganizationType)]);
        }

        // Only a NUL character is rejected; other control characters such as line breaks pass, so
        // multi-line rules are accepted.
        if (!string.IsNullOrWhiteSpace(AdditionalRobotsRules) &&
            AdditionalRobotsRules.IndexOf('\0') >= 0)
        {
            yield return new ValidationResult(
                "قواعد robots.txt شامل نویسه نامعتبر است.",
                [nameof(AdditionalRobotsRules)]);
        }
    }

    private static bool IsAbsoluteHttpUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
               string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Applies the same rules as IsAbsoluteHttpUrl and also rejects any query or fragment. A base
    /// URL ending in ?a=1 or #top therefore fails here, although IsAbsoluteHttpUrl would accept it.
    /// </summary>
    private static bool IsCanonicalBaseUrl(string? value)
        => string.IsNullOrWhiteSpace(value) ||
           (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
            string.IsNullOrEmpty(uri.UserInfo) &&
            string.IsNullOrEmpty(uri.Query) &&
            string.IsNullOrEmpty(uri.Fragment));

    /// <summary>
    /// A trimmed value that starts with a single slash is treated as a site-relative path and
    /// accepted at once, unless it contains a backslash or a control character. Everything else
    /// must pass IsAbsoluteHttpUrl, including protocol-relative "//..." values and bare names like
    /// "img.png".
    /// </summary>
    private static bool IsAbsoluteOrRelativeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim();
        // The backslash and control-character checks read the untrimmed value. A relative path
        // with a trailing newline is therefore sent to the absolute check, which rejects it.
        return !normalized.StartsWith('/') ||
               normalized.StartsWith("//") ||
               value.Contains('\\') ||
               value.Any(char.IsControl)
            ? IsAbsoluteHttpUrl(value)
            : true;
    }
}

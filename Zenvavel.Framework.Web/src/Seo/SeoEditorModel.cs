/*
 * Binds an SEO editing form, validates it, and converts it to and from SeoMetadata. From copies
 * stored metadata, or a blank one when it is null, into the editable properties. Normalize runs
 * the attribute rules and then Validate through Validator.TryValidateObject. On success it builds
 * a SeoMetadata in which every string is trimmed and blank strings become null. Validate checks
 * URLs through IsWebUrl and checks the schema, card and image-preview strings against allow-lists.
 * For schema names it prefers an ISeoSchemaTypeCatalog service when one can be resolved.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Web.Seo;

/// <summary>
/// Rich SEO editor model with validation and normalization
/// </summary>
public sealed class SeoEditorModel : IValidatableObject
{
    /// <summary>
    /// These built-in schema names are used only when no ISeoSchemaTypeCatalog is resolvable.
    /// Matching is ordinal, so "article" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> SchemaTypes = new HashSet<string>(
    [
        "WebPage",
        "Article",
        "BlogPosting",
        "NewsArticle",
        "TechArticle",
        "CollectionPage"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Allowed TwitterCardType values, compared case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> TwitterCardTypes = new HashSet<string>(
    [
        "summary",
        "summary_large_image"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Allowed MaxImagePreview values, also compared case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> ImagePreviewValues = new HashSet<string>(
    [
        "none",
        "standard",
        "large"
    ], StringComparer.Ordinal);

    [StringLength(200)]
    [Display(Name = "عبارت کلیدی کانونی")]
    public string? FocusKeyphrase { get; set; }

    [StringLength(400)]
    [Display(Name = "عنوان سئو")]
    public string? MetaTitle { get; set; }

    [StringLength(1000)]
    [Display(Name = "توضیح متا")]
    public string? MetaDescription { get; set; }

    [StringLength(1000)]
    [Display(Name = "نشانی Canonical")]
    public string? CanonicalUrl { get; set; }

    [StringLength(400)]
    [Display(Name = "عنوان مسیر راهنما")]
    public string? BreadcrumbTitle { get; set; }

    [StringLength(64)]
    [Display(Name = "نوع Schema")]
    public string? SchemaType { get; set; }

    [StringLength(400)]
    [Display(Name = "عنوان Open Graph")]
    public string? OgTitle { get; set; }

    [StringLength(1000)]
    [Display(Name = "توضیح Open Graph")]
    public string? OgDescription { get; set; }

    [StringLength(1000)]
    [Display(Name = "تصویر شبکه‌های اجتماعی")]
    public string? OgImageUrl { get; set; }

    [StringLength(400)]
    [Display(Name = "متن جایگزین تصویر اجتماعی")]
    public string? OgImageAlt { get; set; }

    [StringLength(32)]
    [Display(Name = "نوع کارت X (Twitter)")]
    public string? TwitterCardType { get; set; }

    [StringLength(400)]
    [Display(Name = "عنوان X (Twitter)")]
    public string? TwitterTitle { get; set; }

    [StringLength(1000)]
    [Display(Name = "توضیح X (Twitter)")]
    public string? TwitterDescription { get; set; }

    [StringLength(1000)]
    [Display(Name = "تصویر X (Twitter)")]
    public string? TwitterImageUrl { get; set; }

    [Display(Name = "عدم نمایش در نتایج جست‌وجو (noindex)")]
    public bool NoIndex { get; set; }

    [Display(Name = "عدم دنبال‌کردن پیوندها (nofollow)")]
    public bool NoFollow { get; set; }

    [Display(Name = "عدم نگهداری نسخهٔ کش‌شده (noarchive)")]
    public bool NoArchive { get; set; }

    [Display(Name = "عدم نمایه‌سازی تصاویر (noimageindex)")]
    public bool NoImageIndex { get; set; }

    [Display(Name = "عدم نمایش پیش‌نمایش متن (nosnippet)")]
    public bool NoSnippet { get; set; }

    /// <summary>
    /// The range admits -1 besides lengths up to 10,000. Null skips the check, because
    /// RangeAttribute treats null as valid.
    /// </summary>
    [Range(-1, 10_000)]
    [Display(Name = "حداکثر طول پیش‌نمایش متن")]
    public int? MaxSnippet { get; set; }

    [Range(-1, 10_000)]
    [Display(Name = "حداکثر طول پیش‌نمایش ویدئو")]
    public int? MaxVideoPreview { get; set; }

    [StringLength(16)]
    [Display(Name = "اندازه پیش‌نمایش تصویر")]
    public string? MaxImagePreview { get; set; }

    [Display(Name = "حذف از نقشه سایت")]
    public bool ExcludeFromSitemap { get; set; }

    /// <summary>
    /// The priority is an integer from 0 to 100, not a fraction, and null is accepted.
    /// </summary>
    [Range(0, 100)]
    [Display(Name = "اولویت در نقشه سایت")]
    public int? SitemapPriority { get; set; }

    /// <summary>
    /// No attribute guards this property. Validate rejects any integer cast to the enum that
    /// matches no declared member.
    /// </summary>
    [Display(Name = "بازهٔ احتمالی تغییر محتوا")]
    public SitemapChangeFrequency? SitemapChangeFrequency { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (!IsWebUrl(CanonicalUrl, allowRelative: true))
        {
            yield return new ValidationResult("نشانی Canonical باید مسیر داخلی یا نشانی کامل HTTP/HTTPS باشد.", [nameof(CanonicalUrl)]);
        }

        // Both image URLs share one rule. Each tuple holds the value, the property name attached
        // to the error, and the label used in the message.
        foreach (var url in new[]
        {
            (OgImageUrl, nameof(OgImageUrl), "تصویر شبکه‌های اجتماعی"),
            (TwitterImageUrl, nameof(TwitterImageUrl), "تصویر X"),
        })
        {
            if (!IsWebUrl(url.Item1, allowRelative: true))
            {
                yield return new ValidationResult($"{url.Item3} باید مسیر داخلی یا نشانی کامل HTTP/HTTPS باشد.", [url.Item2]);
            }
        }

        // GetService yields null when no provider was passed or no catalog is registered, and the
        // ?? then falls back to SchemaTypes. When a catalog exists, its answer alone decides.
        var catalog = validationContext.GetService(typeof(ISeoSchemaTypeCatalog)) as ISeoSchemaTypeCatalog;
        if (!string.IsNullOrWhiteSpace(SchemaType)
            && !(catalog?.Contains(SchemaType) ?? SchemaTypes.Contains(SchemaType)))
        {
            yield return new ValidationResult("نوع Schema معتبر نیست.", [nameof(SchemaType)]);
        }

        if (!string.IsNullOrWhiteSpace(TwitterCardType) && !TwitterCardTypes.Contains(TwitterCardType))
        {
            yield return new ValidationResult("نوع کارت X معتبر نیست.", [nameof(TwitterCardType)]);
        }

        if (!string.IsNullOrWhiteSpace(MaxImagePreview) && !ImagePreviewValues.Contains(MaxImagePreview))
        {
            yield return new ValidationResult("اندازه پیش‌نمایش تصویر معتبر نیست.", [nameof(MaxImagePreview)]);
        }

        // Enum.IsDefined catches numeric values outside the declared members, for example 99 cast
        // to the enum.
        if (SitemapChangeFrequency is not null
            && !Enum.IsDefined(SitemapChangeFrequency.Value))
        {
            yield return new ValidationResult("بازه تغییر نقشه سایت معتبر نیست.", [nameof(SitemapChangeFrequency)]);
        }
    }

    /// <summary>
    /// On failure, returns code "seo.invalid" with only the first error message, or a generic
    /// message if none. The services argument lets Validate find the schema catalog.
    /// </summary>
    public Result<SeoMetadata> Normalize(IServiceProvider? services = null)
    {
        var validationResults = new List<ValidationResult>();
        // With validateAllProperties, the StringLength and Range checks run on every property.
        // Validate runs only if they all pass, so an over-long title keeps URL errors from being
        // reported in the same pass.
        var isValid = Validator.TryValidateObject(
            this,
            new ValidationContext(this, services, null),
            validationResults,
            validateAllProperties: true);

        if (!isValid)
        {
            return Result.Failure<SeoMetadata>(new Error(
                "seo.invalid",
                validationResults.FirstOrDefault()?.ErrorMessage ?? "اطلاعات سئو معتبر نیست."));
        }

        // Clean turns "  My Title " into "My Title" and "   " into null. Bools, numbers and the
        // enum are copied unchanged. Length limits were checked on the untrimmed text.
        return Result.Success(new SeoMetadata
        {
            FocusKeyphrase = Clean(FocusKeyphrase),
            MetaTitle = Clean(MetaTitle),
            MetaDescription = Clean(MetaDescription),
            CanonicalUrl = Clean(CanonicalUrl),
            BreadcrumbTitle = Clean(BreadcrumbTitle),
            SchemaType = Clean(SchemaType),
            OgTitle = Clean(OgTitle),
            OgDescription = Clean(OgDescription),
            OgImageUrl = Clean(OgImageUrl),
            OgImageAlt = Clean(OgImageAlt),
            TwitterCardType = Clean(TwitterCardType),
            TwitterTitle = Clean(TwitterTitle),
            TwitterDescription = Clean(TwitterDescription),
            TwitterImageUrl = Clean(TwitterImageUrl),
            NoIndex = NoIndex,
            NoFollow = NoFollow,
            NoArchive = NoArchive,
            NoImageIndex = NoImageIndex,
            NoSnippet = NoSnippet,
            MaxSnippet = MaxSnippet,
            MaxVideoPreview = MaxVideoPreview,
            MaxImagePreview = Clean(MaxImagePreview),
            ExcludeFromSitemap = ExcludeFromSitemap,
            SitemapPriority = SitemapPriority,
            SitemapChangeFrequency = SitemapChangeFrequency,
        });
    }

    /// <summary>
    /// Null input yields a model holding SeoMetadata's defaults. Strings are copied as stored,
    /// without Clean.
    /// </summary>
    public static SeoEditorModel From(SeoMetadata? value)
    {
        value ??= new SeoMetadata();

        return new SeoEditorModel
        {
            FocusKeyphrase = value.FocusKeyphrase,
            MetaTitle = value.MetaTitle,
            MetaDescription = value.MetaDescription,
            CanonicalUrl = value.CanonicalUrl,
            BreadcrumbTitle = value.BreadcrumbTitle,
            SchemaType = value.SchemaType,
            OgTitle = value.OgTitle,
            OgDescription = value.OgDescription,
            OgImageUrl = value.OgImageUrl,
            OgImageAlt = value.OgImageAlt,
            TwitterCardType = value.TwitterCardType,
            TwitterTitle = value.TwitterTitle,
            TwitterDescription = value.TwitterDescription,
            TwitterImageUrl = value.TwitterImageUrl,
            NoIndex = value.NoIndex,
            NoFollow = value.NoFollow,
            NoArchive = value.NoArchive,
            NoImageIndex = value.NoImageIndex,
            NoSnippet = value.NoSnippet,
            MaxSnippet = value.MaxSnippet,
            MaxVideoPreview = value.MaxVideoPreview,
            MaxImagePreview = value.MaxImagePreview,
            ExcludeFromSitemap = value.ExcludeFromSitemap,
            SitemapPriority = value.SitemapPriority,
            SitemapChangeFrequency = value.SitemapChangeFrequency,
        };
    }

    /// <summary>
    /// Null or whitespace-only becomes null; anything else loses its leading and trailing
    /// whitespace.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input returns true so that optional URLs pass.
    /// </summary>
    private static bool IsWebUrl(string? value, bool allowRelative)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        // A relative path must start with exactly one slash, since "//host/x" is read as a host by
        // browsers; backslashes and control characters are refused as well. "/blog/post" passes
        // here, while "//cdn.x/y" falls through to the absolute check.
        if (allowRelative
            && trimmed.StartsWith('/')
            && !trimmed.StartsWith("//", StringComparison.Ordinal)
            && !trimmed.Contains('\\')
            && !trimmed.Any(char.IsControl))
        {
            return true;
        }

        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && string.IsNullOrEmpty(uri.UserInfo);
    }
}

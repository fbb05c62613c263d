using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>مدل فرم ایجاد/ویرایش نوشته.</summary>
public sealed class PostEditorModel
{
    /// <summary>حداکثر تعداد کاراکتر محتوا.</summary>
    public const int MaxBodyChars = 2000000;

    /// <summary>حداکثر طول مقدار فیلد سفارشی.</summary>
    public const int MaxCustomFieldValueChars = 16000;

    /// <summary>حداکثر تعداد فیلد سفارشی.</summary>
    public const int MaxCustomFields = 50;

    /// <summary>شناسهٔ نوشته (خالی برای جدید).</summary>
    public Guid Id { get; set; }

    /// <summary>شناسهٔ ترجمه.</summary>
    public Guid TranslationId { get; set; }

    /// <summary>نسخهٔ ترجمه.</summary>
    public string? RowVersion { get; set; }

    /// <summary>عنوان.</summary>
    [StringLength(400)]
    [Display(Name = "عنوان")]
    public string? Title { get; set; }

    /// <summary>نامک.</summary>
    [StringLength(400)]
    [Display(Name = "نامک")]
    public string? Slug { get; set; }

    /// <summary>محتوای قالب‌بندی‌شده.</summary>
    [StringLength(MaxBodyChars)]
    [Display(Name = "محتوا")]
    public string? Body { get; set; }

    /// <summary>چکیده.</summary>
    [StringLength(4000)]
    [Display(Name = "چکیده")]
    public string? Excerpt { get; set; }

    /// <summary>نوع نوشته.</summary>
    [Required]
    [StringLength(64)]
    public string PostType { get; set; } = "article";

    /// <summary>داده‌های متا.</summary>
    public SeoEditorModel Seo { get; set; } = new();

    /// <summary>دسترسی.</summary>
    [Display(Name = "دسترسی")]
    public PostVisibility Visibility { get; set; }

    /// <summary>رمز عبور (برای نمایان با رمز).</summary>
    [StringLength(128, MinimumLength = 8)]
    [DataType(DataType.Password)]
    [Display(Name = "رمز عبور")]
    public string? Password { get; set; }

    /// <summary>آیا رمز ذخیره شده؟</summary>
    public bool HasPassword { get; set; }

    /// <summary>سنجاق‌شده.</summary>
    [Display(Name = "سنجاق‌شده")]
    public bool IsSticky { get; set; }

    /// <summary>سربرگ این مطلب: ارثی یا یک قطعهٔ مشخص.</summary>
    [Display(Name = "سربرگ این مطلب")]
    public SiteLayoutPartMode HeaderMode { get; set; }

    /// <summary>شناسهٔ قطعهٔ سربرگ اختصاصی.</summary>
    public Guid? HeaderPartId { get; set; }

    /// <summary>پاصفحهٔ این مطلب: ارثی یا یک قطعهٔ مشخص.</summary>
    [Display(Name = "پاصفحهٔ این مطلب")]
    public SiteLayoutPartMode FooterMode { get; set; }

    /// <summary>شناسهٔ قطعهٔ پاصفحهٔ اختصاصی.</summary>
    public Guid? FooterPartId { get; set; }

    /// <summary>تصویر شاخص (شناسهٔ پیوست فایل).</summary>
    [Display(Name = "تصویر شاخص")]
    public Guid? FeaturedMediaId { get; set; }

    /// <summary>نویسنده.</summary>
    [Display(Name = "نویسنده")]
    public Guid AuthorId { get; set; }

    /// <summary>اجازه ثبت دیدگاه؟</summary>
    [Display(Name = "اجازه ثبت دیدگاه")]
    public bool AllowComments { get; set; } = true;

    /// <summary>حذف تصویر شاخص.</summary>
    public bool RemoveFeaturedMedia { get; set; }

    /// <summary>فیلدهای سفارشی.</summary>
    public List<PostCustomFieldModel> CustomFields { get; set; } = [];

    /// <summary>انتساب‌های تاکسونومی.</summary>
    public List<PostTaxonomyEditorModel> Taxonomies { get; set; } = [];

    /// <summary>نوع‌های نوشتهٔ قابل انتخاب.</summary>
    [ValidateNever]
    public IReadOnlyList<PostTypeOption> PostTypes { get; set; } = [];

    /// <summary>ساختار نوشته (قابل‌گسترش).</summary>
    [StringLength(64)]
    [Display(Name = "ساختار نوشته")]
    public string Format { get; set; } = "standard";

    /// <summary>قطعه‌های سربرگ/پاصفحهٔ قابل انتخاب.</summary>
    [BindNever]
    [ValidateNever]
    public IReadOnlyList<SiteLayoutPartOption> LayoutParts { get; set; } = [];

    /// <summary>پنل‌های اصلی ویرایشگر.</summary>
    [ValidateNever]
    public IReadOnlyList<PostEditorPanelDescriptor> MainPanels { get; set; } = [];

    /// <summary>پنل‌های سایدبار.</summary>
    [ValidateNever]
    public IReadOnlyList<PostEditorPanelDescriptor> SidebarPanels { get; set; } = [];

    /// <summary>فهرست نویسنده‌ها.</summary>
    [ValidateNever]
    public IReadOnlyList<UserDirectoryEntry> Authors { get; set; } = [];

    /// <summary>توصیف‌گر نوع نوشته.</summary>
    [ValidateNever]
    public PostTypeDescriptor? Descriptor { get; set; }

    /// <summary>فرهنگ ویرایش.</summary>
    [Required]
    [StringLength(16)]
    public string EditCulture { get; set; } = string.Empty;

    /// <summary>مسیر نمایش.</summary>
    [ValidateNever]
    public string PublicPath { get; set; } = "/";

    /// <summary>پیشوند URL.</summary>
    [ValidateNever]
    public string UrlPrefix { get; set; } = "/";

    /// <summary>برچسب‌های زبان.</summary>
    [ValidateNever]
    public IReadOnlyList<PostTranslationTab> Languages { get; set; } = [];

    /// <summary>تصویر شاخص (URL پیش‌نمایش).</summary>
    [ValidateNever]
    public string? FeaturedMediaUrl { get; set; }

    /// <summary>متن جایگزین تصویر.</summary>
    [ValidateNever]
    public string? FeaturedMediaAlt { get; set; }

    /// <summary>وضعیت فعلی.</summary>
    [ValidateNever]
    public PostStatus Status { get; set; }

    /// <summary>وضعیتی که کاربر در فرم انتخاب کرده.</summary>
    [EnumDataType(typeof(PostStatus))]
    [Display(Name = "وضعیت")]
    public PostStatus RequestedStatus { get; set; }

    /// <summary>زمان انتشار زمان‌بندی‌شده (به وقت محلی کاربر).</summary>
    [StringLength(32)]
    [Display(Name = "زمان انتشار")]
    public string? ScheduledAtLocal { get; set; }

    /// <summary>زمان انتشار زمان‌بندی‌شده (UTC).</summary>
    [ValidateNever]
    public DateTimeOffset? ScheduledForUtc { get; set; }

    /// <summary>نام نویسنده.</summary>
    [ValidateNever]
    public string AuthorDisplayName { get; set; } = string.Empty;

    /// <summary>آیا می‌تواند نویسنده تغییر دهد.</summary>
    [ValidateNever]
    public bool CanAssignAuthor { get; set; }

    /// <summary>آیا می‌تواند منتشر کند.</summary>
    [ValidateNever]
    public bool CanPublish { get; set; }

    /// <summary>آیا ترجمه وجود دارد؟</summary>
    [ValidateNever]
    public bool TranslationExists { get; set; }

    /// <summary>زمان ایجاد.</summary>
    [ValidateNever]
    public DateTimeOffset? CreatedOnUtc { get; set; }

    /// <summary>زمان ویرایش.</summary>
    [ValidateNever]
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <summary>زمان انتشار.</summary>
    [ValidateNever]
    public DateTimeOffset? PublishedOnUtc { get; set; }

    /// <summary>تعداد نسخه‌های ذخیره‌شده.</summary>
    [ValidateNever]
    public int RevisionCount { get; set; }

    /// <summary>بازهٔ اتوسیو به ثانیه.</summary>
    [ValidateNever]
    public int AutosaveIntervalSeconds { get; set; } = 60;

    /// <summary>اعلان ذخیرهٔ خودکار.</summary>
    [ValidateNever]
    public PostAutosaveNotice? Autosave { get; set; }

    /// <summary>
    /// Any non-empty Id means an existing post; Guid.Empty is the only marker of a new post, so a
    /// bound or default Id of all zeros always takes the create path.
    /// </summary>
    public bool IsNew => Id == Guid.Empty;

    /// <summary>
    /// Builds the context handed to editor panels, mapping the empty Guids that the form binds for
    /// missing values to null so panels can test for absence instead of comparing against
    /// Guid.Empty.
    /// </summary>
    public PostEditorPanelContext CreatePanelContext()
    {
        // The cast to Guid? is needed so both branches of the conditional share one nullable type;
        // a new post yields null here and true for the last argument, so the two always agree.
        var id = IsNew ? null : (Guid?)Id;
        // TranslationId is checked on its own, apart from IsNew: an existing post opened in a
        // culture it has no translation for still carries its Id but an empty TranslationId, and
        // panels get null for it.
        var translation = TranslationId == Guid.Empty ? null : (Guid?)TranslationId;
        // PostType and EditCulture are passed as bound, so the context holds whatever the form
        // posted; EditCulture is required and PostType defaults to "article" when no value is
        // bound.
        return new PostEditorPanelContext(id, translation, PostType, EditCulture, IsNew);
    }
}

using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Platform.Features.Forms.Domain;

namespace Zenvavel.Platform.Features.Forms.Models;

/// <summary>
/// یک سند فرم هوشمند برای ورود اطلاعات مدیریتی.
/// </summary>
public sealed class FormEditModel
{
    public Guid Id { get; init; }

    [Display(Name = "نام فرم")]
    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "متن دکمهٔ ارسال")]
    [StringLength(100)]
    public string SubmitLabel { get; set; } = "ارسال";

    [Display(Name = "پیام موفقیت")]
    [StringLength(1_000)]
    public string SuccessMessage { get; set; } = "پیام شما با موفقیت ثبت شد.";

    [Display(Name = "فعال")]
    public bool IsEnabled { get; set; } = true;

    [Display(Name = "پس از ارسال")]
    public FormSuccessAction SuccessAction { get; set; }

    [Display(Name = "نشانی بازگشت")]
    [StringLength(2_048)]
    public string? SuccessRedirectUrl { get; set; }

    [Display(Name = "ارسال اعلان به ایمیل")]
    [EmailAddress]
    [StringLength(256)]
    public string? NotifyEmail { get; set; }

    [Display(Name = "نگهداری پاسخ‌ها (روز)")]
    [Range(1, 3_650)]
    public int? RetentionDays { get; set; }
}

/// <summary>
/// مدل ذخیرهٔ طرح. فیلدها چون یک JSON واحد به سرور می‌رسند؛ همهٔ پارامترها
/// (محدودیت تعداد، بازهٔ تاریخ، بازهٔ عدد، فهرست گزینه‌ها و...) داخل همان
/// هر فیلد ارسال می‌شوند.
/// </summary>
public sealed class FormDesignRequest
{
    public Guid Id { get; init; }

    [Required(ErrorMessage = "نام فرم الزامی است.")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(100)]
    public string SubmitLabel { get; set; } = "ارسال";

    public bool IsEnabled { get; set; } = true;

    public FormSuccessAction SuccessAction { get; set; }

    [StringLength(1_000)]
    public string? SuccessMessage { get; set; }

    [StringLength(2_048)]
    public string? SuccessRedirectUrl { get; set; }

    private string? _notifyEmail;
    [EmailAddress(ErrorMessage = "نشانی ایمیل معتبر نیست.")]
    [StringLength(256)]
    public string? NotifyEmail
    {
        get => _notifyEmail;
        set => _notifyEmail = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Left null, no retention limit applies, because Range skips null values; a set value must be
    /// 1 to 3650 days.
    /// </summary>
    [Range(1, 3_650, ErrorMessage = "بازهٔ نگهداری باید بین ۱ تا ۳۶۵۰ روز باشد.")]
    public int? RetentionDays { get; set; }

    /// <summary>فیلدهای تعریف‌شده در بوم، به ترتیب نمایش.</summary>
    public List<FormFieldSchema> Fields { get; set; } = [];
}

/// <summary>ورودی درون‌ریزی فرم.</summary>
public sealed class FormImportModel
{
    [Required(ErrorMessage = "فایلی برای درون‌ریزی انتخاب نشده است.")]
    public string Json { get; set; } = string.Empty;

    [StringLength(200)]
    public string? Name { get; set; }

    public Guid? TargetId { get; set; }

    public bool Replace { get; set; }

    /// <summary>
    /// The target id only goes through in Replace mode; in Create mode any TargetId sent is dropped
    /// and the import always makes a new form.
    /// </summary>
    internal PortableImportOptions ToOptions() => new()
    {
        Mode = Replace ? PortableImportMode.Replace : PortableImportMode.Create,
        TargetId = Replace ? TargetId?.ToString() : null,
        Name = Name,
    };
}

/// <summary>
/// داده‌های مدل سازندهٔ فرم: سند، فیلدها و بازخوانی بازخوردها.
/// </summary>
public sealed class FormBuilderModel
{
    public Guid Id { get; init; }

    public required FormEditModel Form { get; init; }

    /// <summary>فقط-خواندنی؛ از این مسیر مستقیم اضافه/حذف نمی‌شود.</summary>
    public IReadOnlyList<FormFieldSchema> Fields { get; init; } = [];

    public int SubmissionCount { get; init; }

    public int MaxFields { get; init; }

    public bool IsProvisioned { get; init; }

    public string? ProvisionedNote { get; init; }

    /// <summary>
    /// An empty Guid marks a form not yet saved, so the builder treats a model with Id left at its
    /// default as new.
    /// </summary>
    public bool IsNew => Id == Guid.Empty;
}

/// <summary>ردیف فهرست بازخوردهای فرم.</summary>
public sealed record FormSubmissionListItem(Guid Id, DateTimeOffset CreatedOnUtc, string Summary);

/// <summary>
/// مدل جدول بازخوردها: ستون‌ها از روی فیلدهای خودِ فرم ساخته می‌شوند و هر
/// ردیف از مقدار هر فیلد به‌علاوهٔ نام فایل پیوست‌ها.
/// </summary>
public sealed class FormSubmissionsViewModel
{
    public Guid FormId { get; init; }

    public string FormName { get; init; } = string.Empty;

    public IReadOnlyList<FormFieldSchema> Fields { get; init; } = [];

    public IReadOnlyList<FormSubmissionRow> Rows { get; init; } = [];

    /// <summary>
    /// Page numbers start at 1, and both Page and TotalPages default to 1 so a form with no answers
    /// still shows a single empty page.
    /// </summary>
    public int Page { get; init; } = 1;

    public int TotalPages { get; init; } = 1;

    public int TotalCount { get; init; }
}

/// <summary>
/// ردیف جدول: مقادیر ورودی بازخورد به‌همراه تفکیک پیوست‌های فایل بر حسب نام
/// فیلد قالب.
/// </summary>
public sealed record FormSubmissionRow(
    Guid Id,
    DateTimeOffset CreatedOnUtc,
    IReadOnlyDictionary<string, string> Values,
    string? SourceUrl)
{
    /// <summary>
    /// Keys are compared ordinally, so attachment lookup by field name is case-sensitive and
    /// "Photo" does not match "photo".
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<FormSubmissionAttachment>> Attachments { get; init; } =
        new Dictionary<string, IReadOnlyList<FormSubmissionAttachment>>(StringComparer.Ordinal);
}

/// <summary>پیوست یک بازخورد، برای بازسازی مسیر دانلود.</summary>
public sealed record FormSubmissionAttachment(Guid Id, string FileName, long Length);

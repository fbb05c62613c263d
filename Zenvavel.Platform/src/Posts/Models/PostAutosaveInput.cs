using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Web.Seo;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>بدنهٔ ذخیرهٔ خودکار.</summary>
public sealed class PostAutosaveInput
{
    /// <summary>شناسهٔ نوشته (غیرخالی در ویرایش).</summary>
    public Guid Id { get; set; }

    /// <summary>شناسهٔ ترجمه (ترجمه جدید یا موجود).</summary>
    public Guid TranslationId { get; set; }

    /// <summary>آخرین RowVersion دریافتی.</summary>
    [Required]
    public string RowVersion { get; set; } = string.Empty;

    /// <summary>عنوان.</summary>
    [StringLength(400)]
    public string? Title { get; set; }

    /// <summary>نامک.</summary>
    [StringLength(400)]
    public string? Slug { get; set; }

    /// <summary>محتوا.</summary>
    [StringLength(PostEditorModel.MaxBodyChars)]
    public string? Body { get; set; }

    /// <summary>چکیده.</summary>
    [StringLength(4000)]
    public string? Excerpt { get; set; }

    /// <summary>داده‌های متا.</summary>
    public SeoEditorModel Seo { get; set; } = new();

    /// <summary>فیلدهای سفارشی.</summary>
    public List<PostCustomFieldModel> CustomFields { get; set; } = [];

    /// <summary>تاکسونومی‌ها.</summary>
    public List<PostTaxonomyEditorModel> Taxonomies { get; set; } = [];
}

/// <summary>پیام ذخیرهٔ خودکار.</summary>
/// <param name="UpdatedOnUtc">زمان ذخیره.</param>
/// <param name="HasConflict">نسخه عوض شده؟</param>
public sealed record PostAutosaveNotice(DateTimeOffset UpdatedOnUtc, bool HasConflict);

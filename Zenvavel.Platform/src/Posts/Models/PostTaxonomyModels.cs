using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>فیلد سفارشی در فرم ویرایشگر.</summary>
public sealed class PostCustomFieldModel
{
    /// <summary>کلید.</summary>
    [StringLength(128)]
    public string? Key { get; set; }

    /// <summary>مقدار.</summary>
    [StringLength(PostEditorModel.MaxCustomFieldValueChars)]
    public string? Value { get; set; }
}

/// <summary>انتساب تاکسونومی در فرم ویرایشگر.</summary>
public sealed class PostTaxonomyEditorModel
{
    /// <summary>نام سیستمی تاکسونومی.</summary>
    [Required]
    [StringLength(64)]
    public string SystemName { get; set; } = string.Empty;

    /// <summary>شناسه‌های ترم‌های انتخاب‌شده.</summary>
    public List<Guid> SelectedTermIds { get; set; } = [];

    /// <summary>ترم‌های تازه.</summary>
    [StringLength(2000)]
    public string? NewTerms { get; set; }

    /// <summary>والد ترم‌های تازه.</summary>
    public Guid? NewTermParentId { get; set; }

    /// <summary>نام نمایشی تاکسونومی.</summary>
    [ValidateNever]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>سلسله‌مراتبی است؟</summary>
    [ValidateNever]
    public bool IsHierarchical { get; set; }

    /// <summary>می‌تواند ترم بسازد؟</summary>
    [ValidateNever]
    public bool CanCreateTerms { get; set; }

    /// <summary>ترم‌های فعال.</summary>
    [ValidateNever]
    public IReadOnlyList<ContentTermInfo> Terms { get; set; } = [];
}

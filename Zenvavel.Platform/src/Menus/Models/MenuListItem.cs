/*
 * Carries menu data between administration pages and their handlers: list rows, a validated form
 * for creating a menu, culture tabs for translation, and builder nodes where ParentId and Depth
 * describe the tree.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>آیتم لیست منوها در مدیریت.</summary>
public sealed record MenuListItem(Guid Id, string Name, string SystemName, int ItemCount,
    IReadOnlyList<string> LocationDisplayNames);

/// <summary>مدل ایجاد منوی جدید (نام + نام سیستمی).</summary>
public sealed class MenuCreateModel
{
    /// <summary>
    /// Model validation rejects an empty or whitespace-only name, and any name longer than 128
    /// characters.
    /// </summary>
    [Required, StringLength(128), Display(Name = "نام منو")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The pattern admits only lowercase ASCII letters, digits and hyphens, so "main-menu" passes
    /// while "Main Menu" fails; the 64-character limit is checked separately.
    /// </summary>
    [Required, StringLength(64), RegularExpression("^[a-z0-9-]+$",
        ErrorMessage = "فقط حروف کوچک انگلیسی، عدد و خط تیره."),
     Display(Name = "نام سیستمی")]
    public string SystemName { get; set; } = string.Empty;
}

/// <summary>تب ترجمهٔ منو (فهرست انتخابی فرهنگ‌ها).</summary>
public sealed record MenuTranslationTab(string Culture, string NativeName, bool HasTranslation, bool IsCurrent);

/// <summary>گرهٔ درختِ سازنده در حالت ویرایشی.</summary>
public sealed record MenuBuilderNode(
    Guid Id,
    Guid? ParentId,
    int Depth,
    string SourceType,
    Guid? ObjectId,
    string Label,
    string? Url,
    string? Title,
    string? Description,
    bool NewTab,
    string? CssClasses,
    string? Rel,
    string? Icon,
    bool IsMega,
    int MegaKind,
    int MegaColumns,
    Guid? MegaBlockId,
    string TypeLabel,
    bool IsAvailable);

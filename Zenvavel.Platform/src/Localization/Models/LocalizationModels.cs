/*
 * Holds the models for the localization admin screens: language list and edit forms, the
 * translation filter, per-key translation rows, and the translation index view. A row resolves its
 * displayed text in order: its own value, then inherited text, then the default text. The index
 * model works out untranslated counts, not-overridden counts and a progress percentage from the
 * totals it is given.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Platform.Features.Localization.Models;

/// <summary>نمایش زبان در فهرست مدیریت.</summary>
public sealed record LanguageListItem(
    Guid Id,
    string Code,
    string Name,
    string NativeName,
    bool IsRtl,
    bool IsDefault,
    bool IsEnabled,
    int DisplayOrder);

/// <summary>
/// Validated form input for a language; Code is limited to 16 characters, and both names to 64.
/// </summary>
public sealed class LanguageEditModel
{
    public Guid Id { get; set; }

    [Required(ErrorMessage = "کد زبان الزامی است.")]
    [StringLength(16)]
    [Display(Name = "کد زبان")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "نام الزامی است.")]
    [StringLength(64)]
    [Display(Name = "نام (انگلیسی)")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "نام بومی الزامی است.")]
    [StringLength(64)]
    [Display(Name = "نام بومی")]
    public string NativeName { get; set; } = string.Empty;

    [Display(Name = "راست‌به‌چپ (RTL)")]
    public bool IsRtl { get; set; }
}

/// <summary>فیلتر مدیریت ترجمه‌ها.</summary>
public sealed record TranslationQuery
{
    public string? Culture { get; init; }
    public string? Group { get; init; }
    /// <summary>
    /// Defaults to "all", so an unset status filter matches every status.
    /// </summary>
    public string Status { get; init; } = "all";
    public PagedQuery Paging { get; init; } = new();
}

public sealed record TranslationRow(
    Guid Id,
    string Key,
    string? Group,
    string DefaultText,
    string? Description,
    bool IsDeclared,
    string? Value,
    string? InheritedText = null)
{
    /// <summary>
    /// Whitespace-only text counts as missing, so a row counts as translated when either its own
    /// value or its inherited text has content.
    /// </summary>
    public bool IsTranslated => !string.IsNullOrWhiteSpace(Value) || !string.IsNullOrWhiteSpace(InheritedText);
    public bool IsInherited  => string.IsNullOrWhiteSpace(Value) && !string.IsNullOrWhiteSpace(InheritedText);
    /// <summary>
    /// With Value "  ", InheritedText "Salam" and DefaultText "Hello", the result is "Salam".
    /// </summary>
    public string EffectiveText => string.IsNullOrWhiteSpace(Value)
        ? (string.IsNullOrWhiteSpace(InheritedText) ? DefaultText : InheritedText!)
        : Value!;
}

public sealed partial record TranslationIndexModel(
    PagedResult<TranslationRow> Rows,
    IReadOnlyList<LanguageInfo> Languages,
    IReadOnlyList<string> Groups,
    string  Culture,
    string? Group,
    string  Status,
    string  Search,
    int TotalStrings,
    int TranslatedCount,
    int OverriddenCount)
{
    /// <summary>
    /// Clamped at zero in case TranslatedCount exceeds TotalStrings.
    /// </summary>
    public int UntranslatedCount => Math.Max(0, TotalStrings - TranslatedCount);
    public int NotOverriddenCount => Math.Max(0, TotalStrings - OverriddenCount);
    /// <summary>
    /// An empty set reports 100 percent; Math.Round uses banker's rounding, so 1 of 8 gives 12.5,
    /// which rounds to 12.
    /// </summary>
    public int ProgressPercent => TotalStrings == 0
        ? 100
        : (int)Math.Round(TranslatedCount * 100.0 / TotalStrings);
}

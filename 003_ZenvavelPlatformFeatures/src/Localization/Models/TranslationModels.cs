using Zenvavel.Framework.Core.Common;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Localization.Models;

public sealed record TranslationIndexModel(
    PagedResult<TranslationListItem> Page,
    IReadOnlyList<string> Groups,
    string? Culture,
    int TotalEntries,
    int MissingEntries);

public sealed record TranslationListItem(
    Guid Id,
    string Key,
    string DefaultText,
    string Culture,
    string? Value,
    string Group,
    string Source,
    string StatusClass,
    string StatusText,
    int UsageCount);

public sealed class TranslationEditModel
{
    /// <summary>
    /// Required does not reject an empty Guid, so an all-zero Id passes validation.
    /// </summary>
    [Required]
    public Guid Id { get; set; }

    [Required]
    public string Culture { get; set; } = string.Empty;

    [Display(Name = "ترجمه")]
    public string? Value { get; set; }
}

/// <summary>
/// Json holds the file content as text, not an uploaded file. The import sends it unchanged along
/// with Culture as an argument.
/// </summary>
public sealed class TranslationImportModel
{
    [Required]
    [Display(Name = "فرهنگ مقصد")]
    public string Culture { get; set; } = string.Empty;

    [Required]
    [Display(Name = "فایل ترجمه")]
    public string Json { get; set; } = string.Empty;

    [Display(Name = "جایگزینی ترجمه‌های موجود")]
    public bool Overwrite { get; set; }
}

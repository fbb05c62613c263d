/*
 * Form input for importing translations: the target culture, the JSON text, and whether to
 * overwrite existing entries.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Localization.Models;

public sealed partial record TranslationImportModel
{
    [Required]
    [StringLength(16)]
    [Display(Name = "فرهنگ مقصد")]
    public string Culture { get; init; } = string.Empty;

    [Required]
    [Display(Name = "فایل ترجمه")]
    public string Json { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so existing translations are replaced unless the user clears the option.
    /// </summary>
    [Display(Name = "جایگزینی ترجمه‌های موجود")]
    public bool Overwrite { get; init; } = true;
}

/*
 * Form input for one translation, addressed by its Id and culture, with optional text of up to
 * 4000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Localization.Models;

public sealed partial record TranslationEditModel
{
    [Required]
    public Guid Id { get; init; }

    [Required]
    [StringLength(16)]
    public string Culture { get; init; } = string.Empty;

    [StringLength(4000)]
    [Display(Name = "ترجمه")]
    public string? Value { get; init; }
}

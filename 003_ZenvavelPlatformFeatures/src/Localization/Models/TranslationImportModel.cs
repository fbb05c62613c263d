using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Localization.Models;

/// <summary>
/// Form for importing translations for one culture; Overwrite starts true when the form leaves it
/// unset.
/// </summary>
public sealed record TranslationImportModel
{
    [Required]
    [StringLength(16)]
    public string Culture { get; init; } = string.Empty;

    [Required]
    public string Json { get; init; } = string.Empty;

    public bool Overwrite { get; init; } = true;
}

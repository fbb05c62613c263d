/*
 * Holds one custom field as a key and value, each optional and length-limited.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Pages.Models;

public sealed class PageCustomFieldModel
{
    [StringLength(128)]
    public string? Key { get; set; }

    [StringLength(PageEditorModel.MaxCustomFieldValueChars)]
    public string? Value { get; set; }
}

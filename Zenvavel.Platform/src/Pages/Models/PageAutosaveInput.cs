/*
 * Carries the fields an autosave request posts for one page translation, using the same Title,
 * Slug and Body length limits as PageEditorModel so autosaved drafts fit a full save.
 */
using ComponentModel = System.ComponentModel;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Models;

public sealed class PageAutosaveInput
{
    public Guid Id { get; set; }

    public Guid TranslationId { get; set; }

    [ComponentModel::DataAnnotations.StringLength(400)]
    public string? Title { get; set; }

    [ComponentModel::DataAnnotations.StringLength(400)]
    public string? Slug { get; set; }

    /// <summary>
    /// PageEditorModel.MaxBodyChars, so autosave accepts the same bodies as a full save.
    /// </summary>
    [ComponentModel::DataAnnotations.StringLength(PageEditorModel.MaxBodyChars)]
    public string? Body { get; set; }

    /// <summary>
    /// Required rejects empty strings, so the empty default fails validation when the field is
    /// omitted.
    /// </summary>
    [ComponentModel::DataAnnotations.Required]
    public string RowVersion { get; set; } = string.Empty;

    public SeoEditorModel Seo { get; set; } = new();

    public List<PageCustomFieldModel> CustomFields { get; set; } = [];
}

using Zenvavel.Framework.Core.Seo;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Platform.Features.Posts.Services
{
    /// <summary>
    /// Payload for the posts autosave handler: the editor's form state that gets saved.
    /// </summary>
    internal sealed record AutosaveSnapshot(
        Guid TranslationId,
        string Title,
        string? Slug,
        string Body,
        string? Excerpt,
        SeoMetadata Seo,
        List<PostCustomFieldModel> CustomFields,
        List<AutosaveTaxonomy> Taxonomies);

    /// <summary>
    /// One taxonomy's selection from the editor form, carried through the autosave snapshot.
    /// </summary>
    internal sealed record AutosaveTaxonomy(
        string SystemName,
        List<Guid> SelectedTermIds,
        string NewTerms,
        Guid? NewTermParentId);
}

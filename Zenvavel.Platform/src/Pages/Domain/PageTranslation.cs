using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Pages.Domain;

/// <summary>
/// Per-culture content of a Page.
/// Site-scoped (ISiteScoped) like Page.
/// </summary>
public sealed class PageTranslation : Entity, ISiteScoped
{
    /// <summary>
    /// Culture is stored as text beside LanguageId, so the two must be written together to stay in
    /// step.
    /// </summary>
    public Guid PageId { get; set; }
    public Guid LanguageId { get; set; }
    public required string Culture { get; set; }
    public required string Title { get; set; }
    public required string Slug { get; set; }
    public string? Body { get; set; }
    public SeoMetadata Seo { get; set; } = new();
}

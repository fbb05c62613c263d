using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Web.Seo;

namespace Zenvavel.Platform.Features.Taxonomy.Models;

/// <summary>
/// One language's tab in the create/edit form's per-language tab strip.
/// </summary>
public sealed record TermTranslationTab(
    string Culture,
    string NativeName,
    bool HasTranslation,
    bool IsCurrent);

/// <summary>
/// Create/edit form for a term; the shared fields apply to all languages while the translated
/// fields apply only to EditCulture.
/// </summary>
public sealed class TermEditModel
{
    /// <summary>
    /// Identifies the term being edited; left as the empty Guid on create.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>Culture whose TermTranslation the Name/Slug/Description/Seo fields edit.</summary>
    [StringLength(16)]
    public string EditCulture { get; set; } = string.Empty;

    [Required]
    [StringLength(256)]
    [Display(Name = "نام")]
    public string Name { get; set; } = string.Empty;

    [StringLength(400)]
    [Display(Name = "نامک (اسلاگ)")]
    public string? Slug { get; set; }

    [StringLength(2000)]
    [Display(Name = "توضیح")]
    public string? Description { get; set; }

    /// <summary>
    /// Null makes the term top-level.
    /// </summary>
    [Display(Name = "والد")]
    public Guid? ParentId { get; set; }

    [Display(Name = "ترتیب")]
    public int DisplayOrder { get; set; }

    /// <summary>The category/tag's own front-end URL prefix, shown as a prefix on the slug field.</summary>
    public string UrlPrefix { get; set; } = "/";

    /// <summary>Whether the current EditCulture has its own TermTranslation row yet.</summary>
    public bool TranslationExists { get; set; }

    public IReadOnlyList<TermTranslationTab> Languages { get; set; } = Array.Empty<TermTranslationTab>();

    /// <summary>Whether the SEO fields are saved for this term.</summary>
    public bool IsDefaultTerm { get; set; }

    public bool CanChangeParent { get; set; }

    public IReadOnlyList<TermParentOption> ParentOptions { get; set; } = Array.Empty<TermParentOption>();

    public bool IsEditingDefaultLanguage { get; set; }

    public bool UpdateSeo { get; set; }

    /// <summary>
    /// Applied only when UpdateSeo is true.
    /// </summary>
    public SeoEditorModel Seo { get; set; } = new();
}

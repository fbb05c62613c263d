/*
 * Immutable records carry page builder data: page settings with header and footer layout-part
 * choices and the parts to pick from, block options, and page details with its language
 * translations.
 */
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Seo;

namespace Zenvavel.Framework.Web.PageBuilder;

public sealed record PageBuilderPageSettings(
    string Title,
    bool UseBlankCanvas,
    string CustomCss,
    string CustomJs,
    bool IsPublished,
    bool CanEditCustomJs,
    SeoEditorModel Seo)
{
    public SiteLayoutPartMode HeaderMode { get; init; }

    public Guid? HeaderPartId { get; init; }

    public SiteLayoutPartMode FooterMode { get; init; }

    public Guid? FooterPartId { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a caller that never sets it gets an empty list rather than
    /// null.
    /// </summary>
    public IReadOnlyList<SiteLayoutPartOption> LayoutParts { get; init; } = Array.Empty<SiteLayoutPartOption>();
}

public sealed record PageBuilderBlockOption(Guid Id, string Name);

public sealed record PageBuilderLanguageInfo(Guid TranslationId, string Culture, string NativeName, bool IsCurrent);

public sealed record PageBuilderPageInfo(
    string Title,
    string Slug,
    bool IsPublished,
    string Culture,
    string NativeLanguageName,
    IReadOnlyList<PageBuilderLanguageInfo> Languages);

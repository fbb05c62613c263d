using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Content.Models;

/// <summary>The per-page layout picker rendered into Content/Edit's Page settings panel.</summary>
public sealed record ContentLayoutFieldsModel
{
    /// <summary>Named parts available for this page, for the radio/select groups to project.</summary>
    public required IReadOnlyList<SiteLayoutPartOption> Parts { get; init; }

    /// <summary>
    /// Inherit by default, so a page follows the site layout until set otherwise.
    /// </summary>
    public SiteLayoutPartMode HeaderMode { get; init; } = SiteLayoutPartMode.Inherit;

    /// <summary>
    /// Read together with HeaderMode; the id is optional because Inherit mode needs no part.
    /// </summary>
    public Guid? HeaderPartId { get; init; }

    public SiteLayoutPartMode FooterMode { get; init; } = SiteLayoutPartMode.Inherit;

    public Guid? FooterPartId { get; init; }

    /// <summary>The id prefix for the radio inputs, as in <c>SiteConfigurationFieldsModel.Prefix</c>.</summary>
    public string Prefix { get; init; } = "content-";

    /// <summary>
    /// Default Persian labels for the page's own header and footer; callers may override them.
    /// </summary>
    public string HeaderLabel { get; init; } = "سربرگ این صفحه";

    public string FooterLabel { get; init; } = "پاصفحهٔ این صفحه";
}

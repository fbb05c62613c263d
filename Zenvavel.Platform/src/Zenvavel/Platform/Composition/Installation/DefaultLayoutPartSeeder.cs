/*
 * Seeds one header and one footer layout part on an empty layout table, then selects them in
 * layout settings. SeedAsync returns early if any part exists. Otherwise it builds a page builder
 * node tree for each part with the Section, Column and Widget helpers and serializes each tree
 * into NodesJson through PageBuilderJsonContext. It saves both rows and only then writes
 * LayoutSettings, because it reads header.Id and footer.Id after SaveChangesAsync has populated
 * them. A failed settings write is logged as a warning and leaves the saved rows in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Platform.Features.Settings;
using System.Net;
using System.Text.Json;

namespace Zenvavel.Platform.Composition.Installation;

/// <summary>Fresh installations get a complete visual header and footer through the existing Layout
/// part and CMS-layout pipeline. Editing these rows is the point: administrators can restyle them
/// without changing a line of Razor. Existing layouts are left untouched on every installation run.</summary>
internal sealed class DefaultLayoutPartSeeder(
    PlatformDbContext dbContext,
    ISettingsService settings,
    ILogger logger)
{
    public async Task SeedAsync(string siteName, CancellationToken cancellationToken = default)
    {
        // Any existing row of any kind stops the seeding. A database that holds only a header
        // therefore gets neither a default header nor a default footer.
        if (await dbContext.Set<LayoutPart>().AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            logger.LogInformation("Layout parts already exist; skipping the default header and footer.");
            return;
        }

        // A null, empty or whitespace site name falls back to a fixed label; any other name is
        // trimmed, so "  Acme " becomes "Acme" in both parts.
        var name = string.IsNullOrWhiteSpace(siteName) ? "پوشش" : siteName.Trim();
        var header = new LayoutPart
        {
            Name = "سربرگ پیش‌فرض",
            Kind = SiteLayoutPartKind.Header,
            NodesJson = Serialize(BuildHeader(name)),
        };
        var footer = new LayoutPart
        {
            Name = "پاصفحهٔ پیش‌فرض",
            Kind = SiteLayoutPartKind.Footer,
            NodesJson = Serialize(BuildFooter(name)),
        };

        // Both rows are added before a single SaveChangesAsync, so they are written in one save
        // and a failure leaves neither part behind.
        dbContext.Add(header);
        dbContext.Add(footer);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Selecting the parts is a safe default, never an install blocker.
        var selected = await settings.SaveAsync(
            new LayoutSettings { HeaderPartId = header.Id, FooterPartId = footer.Id },
            cancellationToken).ConfigureAwait(false);
        // On failure the method returns after the warning instead of throwing, so installation
        // continues with unselected parts.
        if (selected.IsFailure)
        {
            logger.LogWarning("The default header and footer were created but not selected: {Error}", selected.Error.Message);
            return;
        }

        logger.LogInformation("Seeded the default header and footer and selected them site-wide.");
    }

    /// <summary>
    /// One section with "sm" spacing holds two columns whose md widths, 4 and 8, fill a 12-unit
    /// row. The brand column shows the encoded site name in bold. The nav column holds a horizontal
    /// menu and a dropdown language switcher. Node ids are fixed strings that are distinct within
    /// this tree.
    /// </summary>
    private static List<PageBuilderNode> BuildHeader(string siteName) =>
    [
        Section("h-sec", "sm",
            Column("h-brand", 4, Widget("h-title", "text", new() { ["Html"] = $"<p class=\"h4 mb-0\"><strong>{Escape(siteName)}</strong></p>" })),
            Column("h-nav", 8,
                Widget("h-menu", "menu", new() { ["Layout"] = "horizontal" }),
                Widget("h-lang", "languageSwitcher", new() { ["Style"] = "dropdown", ["Display"] = "native" })))
    ];

    private static List<PageBuilderNode> BuildFooter(string siteName) =>
    [
        Section("f-sec", "md",
            Column("f-col", 12,
                Widget("f-menu", "menu", new() { ["Layout"] = "horizontal" }),
                Widget("f-copy", "text", new() { ["Html"] = $"<p class=\"text-muted mb-0\">© {Escape(siteName)} — تمامی حقوق محفوظ است.</p>" })))
    ];

    private static PageBuilderNode Section(string id, string spacing, params PageBuilderNode[] children) => new()
    {
        Id = id,
        Type = "section",
        Settings = Element(new() { ["spacing"] = spacing }),
        Children = [.. children],
    };

    /// <summary>
    /// The width is nested by breakpoint, so Column("h-brand", 4, ...) stores settings serialized
    /// as {"width":{"md":4}}.
    /// </summary>
    private static PageBuilderNode Column(string id, int width, params PageBuilderNode[] children) => new()
    {
        Id = id,
        Type = "column",
        Settings = Element(new() { ["width"] = new Dictionary<string, object?> { ["md"] = width } }),
        Children = [.. children],
    };

    /// <summary>
    /// Widget nodes are leaves and get an empty Children list instead of null.
    /// </summary>
    private static PageBuilderNode Widget(string id, string widget, Dictionary<string, object?> settings) => new()
    {
        Id = id,
        Type = "widget",
        WidgetName = widget,
        Settings = Element(settings),
        Children = [],
    };

    /// <summary>
    /// Serializes with default System.Text.Json options, so dictionary keys keep their casing, for
    /// example "Html", "Layout" and "spacing".
    /// </summary>
    private static JsonElement Element(Dictionary<string, object?> value) =>
        JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Uses the source-generated metadata for List&lt;PageBuilderNode&gt; instead of
    /// reflection-based serialization.
    /// </summary>
    private static string Serialize(List<PageBuilderNode> nodes) =>
        JsonSerializer.Serialize(nodes, PageBuilderJsonContext.Default.ListPageBuilderNode);

    /// <summary>
    /// The name is inserted into raw HTML settings, so it is HTML-encoded first: "A &amp;
    /// &lt;B&gt;" is stored as "A &amp;amp; &amp;lt;B&amp;gt;".
    /// </summary>
    private static string Escape(string value) => WebUtility.HtmlEncode(value);
}

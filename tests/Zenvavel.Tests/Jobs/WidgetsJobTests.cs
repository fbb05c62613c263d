/*
 * Renders every widget in the registry through the builder's fragment endpoint and checks for its
 * wrapper class. It then checks that a heading uses its own text and level, and that a column
 * drops width and effect values written as text. RenderAsync wraps the nodes in a schemaVersion 1
 * document and posts it with an antiforgery token taken from the page creation form.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Tests.Jobs;

public sealed class WidgetsJobTests
{
    [Fact]
    public async Task Every_widget_in_the_catalog_renders_in_the_builder_preview_and_a_heading_shows_its_own_settings()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");
        var catalog = platform.Services.GetRequiredService<IWidgetRegistry>().All;
        Assert.NotEmpty(catalog);

        async Task<string> RenderAsync(params object[] nodes)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/builder/fragment") { Content = JsonContent.Create(new { document = new { schemaVersion = 1, nodes } }) };
            request.Headers.Add("RequestVerificationToken", await browser.TokenAsync("/admin/pages/create"));
            using var answer = await browser.Client.SendAsync(request);
            var html = await answer.Content.ReadAsStringAsync();
            // The status and body go into the failure message, so the widget that broke is
            // visible.
            Assert.True(answer.StatusCode == HttpStatusCode.OK, $"{answer.StatusCode}: {html}");
            return WebUtility.HtmlDecode(html);
        }

        foreach (var widget in catalog)
        {
            // Each widget is rendered alone under a fixed id. Its output must contain zv-widget-
            // followed by the widget's name.
            Assert.Contains($"zv-widget-{widget.Name}", await RenderAsync(new { id = "w1", type = "widget", widget = widget.Name }));
        }

        var heading = await RenderAsync(new { id = "h1", type = "widget", widget = "heading", settings = new { text = "Our prices", level = "h3" } });
        // The pattern accepts an h3 opening tag with any attributes, followed by text that
        // contains the heading.
        Assert.Matches("<h3[^>]*>[^<]*Our prices", heading);

        // Widths and effect values written as text are left out: the column fills the row and keeps its valid delay.
        var column = await RenderAsync(new { id = "c1", type = "column", settings = new { width = new { md = "6" } }, effects = new { duration = "500", delay = 100, parallaxSpeed = "fast" } });
        Assert.Contains("zenvavel-column col-12", column);
        Assert.Contains("data-zv-delay=\"100\"", column);
    }
}

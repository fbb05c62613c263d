/*
 * Checks that published page-builder content pulls in the static files it needs, that those files
 * exist in the host's build output, and that asset addresses respect a request path base. The
 * first test creates and publishes a page and saves a builder document with a section effect and a
 * carousel widget as a draft of the page's only translation. It then publishes that draft and
 * compares the rendered page's asset links against the static web assets endpoint manifest beside
 * the test binaries.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class PublicAssetsJobTests
{
    [Fact]
    public async Task A_builder_page_with_a_carousel_and_an_effect_links_widget_icon_and_effect_assets_the_build_serves()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using (var scope = platform.Scope(admin))
        {
            var page = (await scope.ServiceProvider.GetRequiredService<PageService>()
                .CreateAsync(new PageEditorModel { Title = "Slides", Slug = "slides", Body = "<p>x</p>" }, PageSaveIntents.Publish)).Value;
            var translation = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<PageTranslation>()
                .Where(row => row.PageId == page).Select(row => row.Id).SingleAsync();
            var document = """
                {"schemaVersion":1,"nodes":[{"id":"s1","type":"section","effects":{"entrance":"fade-up","hover":"lift"},"children":[
                  {"id":"w1","type":"widget","widget":"carousel","settings":{"slides":[{"title":"One"},{"title":"Two"}],"showDots":true}}]}]}
                """;
            var builder = scope.ServiceProvider.GetRequiredService<PageBuilderService>();
            // The document is saved as a draft first and then published, so the public page
            // renders the published builder document.
            Assert.True((await builder.SaveDraftAsync(page, translation, document)).IsSuccess);
            Assert.True((await builder.PublishAsync(page, translation)).IsSuccess);
        }

        var html = await platform.Client.GetStringAsync("/slides");
        Assert.Contains("class=\"zv-carousel", html);
        Assert.Contains("data-zv-entrance=\"fade-up\"", html);
        // The pattern stops at a quote or a question mark, so any query string on an address is
        // dropped. Only the path under _content/Platform is kept, for comparing with the manifest
        // routes.
        var linked = Regex.Matches(html, "(?:href|src)=\"/(_content/Platform/[^\"?]+)").Select(match => match.Groups[1].Value).ToHashSet();
        // Assert.Superset passes when the linked set holds all five files: the widget script and
        // styles, the icon styles, and the effect script and styles.
        Assert.Superset(new HashSet<string>
        {
            "_content/Platform/css/zenvavel-widgets.css", "_content/Platform/js/zenvavel-widgets.js", "_content/Platform/velzon/css/icons.min.css",
            "_content/Platform/css/zenvavel-effects.css", "_content/Platform/js/zenvavel-effects.js",
        }, linked);

        // The host's build manifest lists what MapStaticAssets serves: every linked file and the fonts the styles load.
        using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Zenvavel.Host.staticwebassets.endpoints.json")));
        var served = manifest.RootElement.GetProperty("Endpoints").EnumerateArray().Select(endpoint => endpoint.GetProperty("Route").GetString()!).ToHashSet();
        // Every linked file, plus the two font files the stylesheets load, must appear as a route.
        // A linked file missing from the manifest would not be served.
        Assert.Superset(linked.Append("_content/Platform/velzon/fonts/remixicon.woff2").Append("_content/Platform/velzon/fonts/vazirmatn/vazirmatn-400.woff2").ToHashSet(), served);
    }

    [Fact]
    public async Task Asset_addresses_on_a_site_under_a_path_base_start_with_that_base()
    {
        await using var platform = new PlatformServices();
        await using var scope = platform.Scope();
        // The scope's accessor holds an HttpContext here, and setting its PathBase makes the
        // request look as if the site is mounted under /site.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request.PathBase = "/site";

        // The "platform:" prefix resolves under /_content/Platform/, so
        // "platform:css/zenvavel-widgets.css" becomes
        // "/site/_content/Platform/css/zenvavel-widgets.css" with the base. StartsWith allows
        // anything appended after that path.
        var url = scope.ServiceProvider.GetRequiredService<IAssetUrlResolver>().Url("platform:css/zenvavel-widgets.css");

        Assert.StartsWith("/site/_content/Platform/css/zenvavel-widgets.css", url);
    }
}

/*
 * Publishes a page and assigns a menu to the primary location through the services, then fetches
 * the public site without signing in. It checks the theme layout, the meta tags, the language
 * links and the themed 404, and that a cached page picks up a change to its menu.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Platform.Features.Menus.Models;
using Zenvavel.Platform.Features.Menus.Services;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class DefaultThemeJobTests
{
    [Fact]
    public async Task A_published_page_renders_in_the_default_theme_layout_with_its_meta_tags_the_assigned_menu_and_the_language_switcher()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        // Declared outside the scope so the same menu can be saved again at the end.
        Guid menu;
        await using (var scope = platform.Scope(admin))
        {
            Assert.True((await scope.ServiceProvider.GetRequiredService<PageService>()
                .CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>Open body</p>" }, PageSaveIntents.Publish)).IsSuccess);
            var menus = scope.ServiceProvider.GetRequiredService<MenuAdminService>();
            menu = (await menus.CreateMenuAsync(new MenuCreateModel { Name = "Main", SystemName = "main" })).Value;
            Assert.True((await menus.SaveTreeAsync(menu, null, new MenuTreeSaveRequest { Items = [new MenuTreeNodeInput { Label = "Company", Url = "/company" }] })).IsSuccess);
            // Assigning the menu to the primary location is what puts its links in the site
            // header.
            Assert.True((await menus.SaveLocationsAsync(new Dictionary<string, Guid?> { ["primary"] = menu })).IsSuccess);
        }

        var html = await platform.Client.GetStringAsync("/about");
        Assert.Contains("<title>About", html);
        // The description meta is expected to hold the body's text without its tags.
        Assert.Contains("<meta name=\"description\" content=\"Open body\"", html);
        Assert.Contains("/site-assets/theme.css", html);
        // The header must contain the menu link and close before the page body appears.
        Assert.Matches("<header class=\"site-header\">[\\s\\S]*href=\"/company\"[\\s\\S]*</header>[\\s\\S]*Open body", html);
        Assert.Contains("hreflang=\"fa-IR\"", html);
        Assert.Contains("hreflang=\"en-US\"", html);

        // A new site's front page, here in a language with no translation of it, renders in the theme with its texts.
        Assert.Contains("<a class=\"site-home\" href=\"/en-US\">Home</a>", await platform.Client.GetStringAsync("/en-US"));

        // An unknown path answers 404 but still renders the theme's header.
        using var missing = await platform.Client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("<header class=\"site-header\">", await missing.Content.ReadAsStringAsync());

        // A returning visitor's page comes from the output cache until the menu it shows changes.
        using var visitor = new Browser(platform);
        // The first fetch fills the cache, and the second must still show the menu as it was.
        await visitor.GetStringAsync("/about");
        Assert.Contains("href=\"/company\"", await visitor.GetStringAsync("/about"));
        await using (var scope = platform.Scope(admin))
            Assert.True((await scope.ServiceProvider.GetRequiredService<MenuAdminService>()
                .SaveTreeAsync(menu, null, new MenuTreeSaveRequest { Items = [new MenuTreeNodeInput { Label = "Careers", Url = "/careers" }] })).IsSuccess);
        // Replacing the menu items must evict the cached page, so the next fetch shows the new
        // link.
        Assert.Contains("href=\"/careers\"", await visitor.GetStringAsync("/about"));
    }
}

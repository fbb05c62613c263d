/*
 * Exercises site settings through ISettingsService across separate scopes, so values are read back
 * from storage rather than from one service instance. The second test checks that panel UI texts
 * saved on their admin page appear on the sign-in page.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Settings;

namespace Zenvavel.Tests.Jobs;

public sealed class SettingsJobTests
{
    [Fact]
    public async Task Site_settings_save_for_the_current_site_read_back_and_refuse_an_invalid_document()
    {
        await using var platform = new PlatformServices();
        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Before anything is saved, the settings come back with the default site name.
            Assert.Equal("Zenvavel", (await settings.GetAsync<SiteSettings>()).SiteName);

            Assert.True((await settings.SaveAsync(new SiteSettings { SiteName = "Mine" })).IsSuccess);
            // An empty site name is refused with the SETTINGS_INVALID code. The next scope still
            // reads "Mine", so the refused save left the stored document unchanged.
            Assert.Equal("SETTINGS_INVALID", (await settings.SaveAsync(new SiteSettings { SiteName = "" })).Error.Code);
        }

        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var saved = await settings.GetAsync<SiteSettings>();
            Assert.Equal("Mine", saved.SiteName);
            // Only the tagline changes on the object read back before it is saved again. The third
            // scope confirms the name was kept alongside the new tagline.
            saved.Tagline = "second";
            Assert.True((await settings.SaveAsync(saved)).IsSuccess);
        }

        await using (var scope = platform.Scope())
        {
            var reread = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync<SiteSettings>();
            Assert.Equal(("Mine", "second"), (reread.SiteName, reread.Tagline));
        }
    }

    [Fact]
    public async Task Panel_ui_texts_saved_on_their_page_show_on_the_sign_in_page()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        using var admin = new Browser(platform);
        await admin.SignInAsync("admin");
        // The two keys set the sign-in title and the cover title, and a successful save answers
        // with a redirect.
        using (var saved = await admin.PostFormAsync("/admin/settings/panel-ui", new() { ["Settings.Login.Title"] = "Sign in here", ["Settings.Auth.CoverTitle"] = "Our cover" }))
        {
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        }

        // The login page is fetched with the platform's plain client, outside the admin browser's
        // session, so the texts must show to anyone signing in.
        var login = await platform.Client.GetStringAsync("/admin/account/login");
        Assert.Contains("<h2>Sign in here</h2>", login);
        Assert.Contains("<h2>Our cover</h2>", login);
    }
}

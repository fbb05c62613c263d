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
            Assert.Equal("Zenvavel", (await settings.GetAsync<SiteSettings>()).SiteName);

            Assert.True((await settings.SaveAsync(new SiteSettings { SiteName = "Mine" })).IsSuccess);
            Assert.Equal("SETTINGS_INVALID", (await settings.SaveAsync(new SiteSettings { SiteName = "" })).Error.Code);
        }

        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var saved = await settings.GetAsync<SiteSettings>();
            Assert.Equal("Mine", saved.SiteName);
            saved.Tagline = "second";
            Assert.True((await settings.SaveAsync(saved)).IsSuccess);
        }

        await using (var scope = platform.Scope())
        {
            var reread = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync<SiteSettings>();
            Assert.Equal(("Mine", "second"), (reread.SiteName, reread.Tagline));
        }
    }
}

/*
 * Covers admin-only system endpoints. The first test uses bearer tokens against the settings,
 * signing-key and activity report APIs. The second drives the themes, plugins and system update
 * pages through a signed-in browser and queries the extension licence gate directly. Accounts are
 * set up with platform.SignInAsync before any request, and the failed sign-in is posted before the
 * reports are read so its entry exists.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Tests.Jobs;

public sealed class SiteAdministrationJobTests
{
    [Fact]
    public async Task Api_settings_read_and_write_through_the_settings_api_a_key_rotation_is_audited_and_the_reports_api_lists_failed_sign_ins()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        await platform.SignInAsync("member");
        // An anonymous browser posts a wrong password for an unknown user name. Its response is
        // disposed unread, since only the failed sign-in it records is checked later.
        using (var browser = new Browser(platform))
        using (await browser.PostFormAsync("/admin/account/login", new() { ["UserName"] = "ghost", ["Password"] = "not-it" }))
        {
        }

        var admin = await platform.BearerAsync("admin");
        Assert.Contains("\"key\":\"api\"", await platform.SendAsync(admin, HttpMethod.Get, "/api/core/settings", HttpStatusCode.OK));
        // SendAsync is given the expected status for each call, so every request here both acts
        // and checks its answer.
        await platform.SendAsync(admin, HttpMethod.Put, "/api/core/settings/api", HttpStatusCode.OK, new { defaultPageSize = 30 });
        Assert.Contains("\"defaultPageSize\":30", await platform.SendAsync(admin, HttpMethod.Get, "/api/core/settings/api", HttpStatusCode.OK));
        // A page size of 500 is refused with 400 while 30 was accepted. The following read still
        // shows 30, so the rejected write leaves the stored value as it was.
        await platform.SendAsync(admin, HttpMethod.Put, "/api/core/settings/api", HttpStatusCode.BadRequest, new { defaultPageSize = 500 });
        Assert.Contains("\"defaultPageSize\":30", await platform.SendAsync(admin, HttpMethod.Get, "/api/core/settings/api", HttpStatusCode.OK));

        await platform.SendAsync(admin, HttpMethod.Post, "/api/system/signing-key/rotate", HttpStatusCode.OK);
        // The activity report is filtered by action name, so finding that name in the body shows
        // the rotation was recorded.
        Assert.Contains("api.signing_key.rotated", await platform.SendAsync(admin, HttpMethod.Get, "/api/mobile/reports/activity?action=api.signing_key.rotated", HttpStatusCode.OK));
        // The failed sign-in entry carries the attempted user name, here ghost from the form
        // posted above.
        Assert.Contains("username=ghost", await platform.SendAsync(admin, HttpMethod.Get, "/api/mobile/reports/activity?action=user.login.failed", HttpStatusCode.OK));

        var member = await platform.BearerAsync("member");
        // The member has a valid bearer token but was signed in without the SuperAdmin role, so
        // both calls answer 403 rather than 401.
        await platform.SendAsync(member, HttpMethod.Post, "/api/system/signing-key/rotate", HttpStatusCode.Forbidden);
        await platform.SendAsync(member, HttpMethod.Get, "/api/mobile/reports/activity", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Themes_and_plugins_list_for_the_admin_and_a_licensed_extension_or_a_system_update_is_refused_without_a_licence()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");

        // No theme package is installed in the fixture's content root: the list is empty and activation refuses.
        using (var list = await browser.Client.GetAsync("/admin/themes"))
        {
            Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        }

        // Activating an unknown theme id still answers with a redirect. The refusal shows only as
        // a message on the themes page fetched next.
        using (var unknown = await browser.PostFormAsync("/admin/themes/activate", new() { ["id"] = "no-such-theme" }, "/admin/themes"))
        {
            Assert.Equal(HttpStatusCode.Redirect, unknown.StatusCode);
        }

        Assert.Contains("قالب یافت نشد.", WebUtility.HtmlDecode(await browser.GetStringAsync("/admin/themes")));
        using (var plugins = await browser.Client.GetAsync("/admin/plugins"))
        {
            Assert.Equal(HttpStatusCode.OK, plugins.StatusCode);
        }

        await using (var scope = platform.Scope())
        {
            var gate = scope.ServiceProvider.GetRequiredService<IExtensionLicenseGate>();
            // With the fixture's setup, a free official plugin is granted and a licence-required
            // official plugin is refused.
            Assert.True(gate.Evaluate(ExtensionKind.Plugin, "acme.free", ModuleLicenseTier.Free, ModuleDistribution.Official).IsGranted);
            Assert.False(gate.Evaluate(ExtensionKind.Plugin, "acme.shop", ModuleLicenseTier.LicenseRequired, ModuleDistribution.Official).IsGranted);
        }

        // The update check is posted with no fields and the update start with a target version.
        // Both must be refused with 422 and a JSON message containing the text checked below.
        foreach (var (path, fields) in new[] { ("/admin/system/update/check", new Dictionary<string, string>()), ("/admin/system/update/start", new() { ["version"] = "99.0.0" }) })
        {
            using var refused = await browser.PostFormAsync(path, fields, "/admin/system/update");
            Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
            Assert.Contains("ثبت نشده", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
        }
    }
}

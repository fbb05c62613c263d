/*
 * Drives the request pipeline over HTTP with five scenarios. An admin form is posted with an empty
 * RowVersion, and a token-less admin post is refused by antiforgery. API refusals must come back
 * as JSON, and pages must not be cached as immutable. The site surface is switched to headless and
 * back through the API. Most tests run on PlatformServices. The installer test instead builds the
 * real Program through WebApplicationFactory with a throwaway content root and no database. The
 * app stays composed for the installer until the wizard's completion stops the host.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Platform.Features.Pages.Models;

namespace Zenvavel.Tests.Jobs;

/// <summary>The request pipeline as UseZenvavel builds it: binding, antiforgery, errors, caching, surface, installer.</summary>
public sealed class PipelineJobTests
{
    [Fact]
    public async Task A_page_is_created_from_the_admin_form_with_its_blank_row_version()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("editor", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("editor");

        // RowVersion is posted as an empty string, as a blank create form submits it, and the test
        // takes a redirect as the form having been accepted.
        using var created = await browser.PostFormAsync("/admin/pages/create", new()
        {
            ["EditCulture"] = "fa-IR", ["Title"] = "About", ["Slug"] = "about", ["Body"] = "<p>About</p>", ["RowVersion"] = "", ["intent"] = PageSaveIntents.SaveDraft,
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
    }

    [Fact]
    public async Task An_admin_post_without_its_antiforgery_token_is_refused()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");

        // This post goes straight through the client with no antiforgery token, so the signed-in
        // admin's post is refused with 400.
        using var bare = await browser.Client.PostAsync("/admin/plugins/disable", new FormUrlEncodedContent([KeyValuePair.Create("id", "none")]));
        Assert.Equal(HttpStatusCode.BadRequest, bare.StatusCode);
        // A post through PostFormAsync to another admin form is accepted and redirected, so a
        // signed-in admin post can still succeed.
        using var withToken = await browser.PostFormAsync("/admin/settings/surface", new() { ["Mode"] = "Both", ["RedirectRootToPanel"] = "true" });
        Assert.Equal(HttpStatusCode.Redirect, withToken.StatusCode);
    }

    [Fact]
    public async Task An_api_refusal_answers_json_and_a_page_is_not_cached_as_an_immutable_asset()
    {
        await using var platform = new PlatformServices();

        // No cookie or bearer token is sent, so the account endpoint answers 401, and it does so
        // as JSON.
        using var me = await platform.Client.GetAsync("/api/core/account/me");
        Assert.Equal(HttpStatusCode.Unauthorized, me.StatusCode);
        Assert.Equal("application/json", me.Content.Headers.ContentType?.MediaType);
        // A refused write is re-executed as a PUT: the error page itself checks no antiforgery token.
        using var put = await platform.Client.PutAsJsonAsync("/api/system/surface", new { mode = "Both" });
        Assert.Equal(HttpStatusCode.Unauthorized, put.StatusCode);
        Assert.Equal("application/json", put.Content.Headers.ContentType?.MediaType);

        using var login = await platform.Client.GetAsync("/admin/account/login");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // The login page's Cache-Control must not say immutable; a missing header passes as an
        // empty string.
        Assert.DoesNotContain("immutable", login.Headers.CacheControl?.ToString() ?? string.Empty);
    }

    [Fact]
    public async Task A_headless_surface_set_through_the_api_closes_the_site_and_panels_and_the_api_opens_them_again()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("owner", "SuperAdmin");
        // The bearer token comes from the API sign-in, so the surface changes below go through the
        // authenticated API rather than a panel form.
        var token = await platform.BearerAsync("owner");

        // SendAsync asserts the 200 itself; after it, both the site root and the admin login page
        // answer 404.
        await platform.SendAsync(token, HttpMethod.Put, "/api/system/surface", HttpStatusCode.OK, new { mode = "HeadlessOnly" });
        Assert.Equal(HttpStatusCode.NotFound, (await platform.Client.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await platform.Client.GetAsync("/admin/account/login")).StatusCode);

        // The API stays reachable in HeadlessOnly mode, which is how the surface is set back to
        // Both and the login page answers 200 again.
        await platform.SendAsync(token, HttpMethod.Put, "/api/system/surface", HttpStatusCode.OK, new { mode = "Both" });
        Assert.Equal(HttpStatusCode.OK, (await platform.Client.GetAsync("/admin/account/login")).StatusCode);
    }

    [Fact]
    public async Task In_installer_mode_unknown_paths_end_in_404_and_after_the_install_writes_its_settings_the_wizard_finishes_and_restarts()
    {
        // The factory builds the real Program in its own empty temp content root with no database,
        // so the app starts in installer mode.
        using var factory = new InstallerModeFactory();
        // Redirects are not followed, so the Location header of the installer redirect can be read
        // below.
        using var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // In installer mode, an unknown installer path, the feed and an admin JSON path all end in
        // 404.
        foreach (var path in new[] { "/installer/nope", "/feed.xml", "/admin/x.json" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(path)).StatusCode);
        }

        // What the install step writes (its licence step is not passed here): the connection string.
        await factory.Services.GetRequiredService<IWritableConfigStore>().SetAsync(new Dictionary<string, string?>
        {
            ["ConnectionStrings:zenvavel"] = "Server=127.0.0.1,1;Database=Zenvavel;Connect Timeout=1;TrustServerCertificate=True",
        });
        // This completes once the host starts stopping, which finishing the wizard is expected to
        // trigger.
        var stopping = new TaskCompletionSource();
        factory.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => stopping.TrySetResult());

        // Still composed for the installer until the restart.
        Assert.Equal("/installer", (await client.GetAsync("/admin/account/login")).Headers.Location?.OriginalString);
        // Finishing the wizard answers 200, and the host must then begin stopping within ten
        // seconds, or WaitAsync throws a TimeoutException and fails the test.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/installer/complete")).StatusCode);
        await stopping.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The program as Program.cs builds it, with no database and its own content root for appsettings.Local.json.</summary>
    private sealed class InstallerModeFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Each factory gets a fresh temporary directory, which Dispose deletes.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("zenvavel-installer-").FullName;

        /// <summary>
        /// The environment is set explicitly so it does not depend on the test runner's settings.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseEnvironment(Environments.Production).UseContentRoot(_root);

        protected override void Dispose(bool disposing)
        {
            // The base dispose shuts the host down first, so the directory is no longer in use
            // when it is deleted.
            base.Dispose(disposing);
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, recursive: true);
            }
        }
    }
}

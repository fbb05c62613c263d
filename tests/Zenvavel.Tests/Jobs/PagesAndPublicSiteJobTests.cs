/*
 * Exercises page publishing and the public site through the composed platform. The first test
 * swaps the registered IClock for a settable TestClock, so the scheduled publisher can be driven
 * past a page's due time. It also checks that a user created without a role can save drafts but
 * not publish. The second test creates an open page, a password-protected page and a
 * password-protected post. An anonymous browser then sees each protected body appear only after
 * the right password is posted to that item's access endpoint.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class PagesAndPublicSiteJobTests
{
    [Fact]
    public async Task A_page_goes_live_when_published_or_once_its_schedule_falls_due_and_only_publishers_may_publish()
    {
        // The clock starts at real now, and the test moves it forward by hand instead of waiting.
        var clock = new TestClock { UtcNow = DateTimeOffset.UtcNow };
        // Replace swaps the platform's IClock registration for this instance, so services that
        // read the clock see the test's time.
        await using var platform = new PlatformServices(services => services.Replace(ServiceDescriptor.Singleton<IClock>(clock)));
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        var writer = await platform.SignInAsync("writer");

        await using (var scope = platform.Scope(admin))
        {
            var pages = scope.ServiceProvider.GetRequiredService<PageService>();
            var routes = scope.ServiceProvider.GetRequiredService<IContentRouteService>();
            // Routes resolve by culture code and slug, and the default language's code is the one
            // looked up here.
            var culture = scope.ServiceProvider.GetRequiredService<ICultureContext>().DefaultLanguage.Code;

            Assert.True((await pages.CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>About</p>" }, PageSaveIntents.Publish)).IsSuccess);
            Assert.NotNull(await routes.ResolveAsync(culture, "about"));

            // ScheduledAtLocal is text in PersianDate's format with a time, set one hour after the
            // test clock's now.
            var later = new PageEditorModel { Title = "Later", Slug = "later", Body = "<p>Later</p>", ScheduledAtLocal = PersianDate.Format(clock.UtcNow.AddHours(1), withTime: true) };
            Assert.True((await pages.CreateAsync(later, PageSaveIntents.Schedule)).IsSuccess);
            // A page that is only scheduled is not routable before its time comes.
            Assert.Null(await routes.ResolveAsync(culture, "later"));
            var publisher = scope.ServiceProvider.GetRequiredService<PageScheduledPublisher>();
            // The schedule is still one hour ahead, so no page is due and the publisher reports 0.
            Assert.Equal(0, await publisher.PublishDueAsync());
            // Moving the clock two hours on puts the schedule one hour in the past, so the next
            // run publishes exactly the 'later' page.
            clock.UtcNow = clock.UtcNow.AddHours(2);
            Assert.Equal(1, await publisher.PublishDueAsync());
            Assert.NotNull(await routes.ResolveAsync(culture, "later"));
        }

        await using (var scope = platform.Scope(writer))
        {
            var pages = scope.ServiceProvider.GetRequiredService<PageService>();
            // The writer was created without a role, so the Publish intent fails with this error
            // code, while the same model saved as a draft succeeds.
            Assert.Equal("page.publish_forbidden", (await pages.CreateAsync(new PageEditorModel { Title = "Mine", Body = "<p>x</p>" }, PageSaveIntents.Publish)).Error.Code);
            Assert.True((await pages.CreateAsync(new PageEditorModel { Title = "Mine", Body = "<p>x</p>" }, PageSaveIntents.SaveDraft)).IsSuccess);
        }
    }

    [Fact]
    public async Task The_public_site_serves_a_page_by_its_slug_and_a_protected_page_or_post_only_after_its_right_password_telling_a_wrong_one()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        // The ids and the post's path are captured inside the scope so they are still usable after
        // it is disposed.
        Guid vault, post;
        string postUrl;
        await using (var scope = platform.Scope(admin))
        {
            var pages = scope.ServiceProvider.GetRequiredService<PageService>();
            Assert.True((await pages.CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>Open body</p>" }, PageSaveIntents.Publish)).IsSuccess);
            vault = (await pages.CreateAsync(new PageEditorModel { Title = "Vault", Slug = "vault", Body = "<p>Hidden body</p>", Visibility = PageVisibility.PasswordProtected, Password = "open-sesame" }, PageSaveIntents.Publish)).Value;
            post = (await scope.ServiceProvider.GetRequiredService<PostEditorService>().CreateAsync(new PostEditorModel { Title = "Locked", Slug = "locked", Body = "<p>Hidden post</p>", Visibility = PostVisibility.PasswordProtected, Password = "open-sesame" }, PostSaveIntents.Publish)).Value;
            var publicUrl = (await scope.ServiceProvider.GetRequiredService<PostContentService>().BuildAsync(post, false))!.PublicUrl;
            // The public URL may be absolute; only its path and query are kept so the test client
            // can request it against its own base address.
            postUrl = publicUrl.StartsWith('/') ? publicUrl : new Uri(publicUrl).PathAndQuery;
        }

        // Platform.Client sends no cookies, so this request is anonymous.
        using var page = await platform.Client.GetAsync("/about");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Open body", await page.Content.ReadAsStringAsync());
        using var missing = await platform.Client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

        // One browser is used for both the password post and the follow-up GET, so any access the
        // post grants must carry over between its requests.
        using var browser = new Browser(platform);
        // Each tuple pairs a protected URL with the access endpoint that takes its password and
        // the text that only the unlocked content shows.
        foreach (var (url, action, body) in new[] { ("/vault", $"/pages/access/{vault}", "Hidden body"), (postUrl, $"/posts/access/{post}", "Hidden post") })
        {
            Assert.DoesNotContain(body, await browser.GetStringAsync(url));
            // The wrong password is tried first, so the right one follows a failed attempt on the
            // same browser.
            foreach (var password in new[] { "guess", "open-sesame" })
            {
                // The access endpoint redirects whether the password is right or wrong, so the
                // outcome is only seen on the next GET of the URL.
                using var answer = await browser.PostFormAsync(action, new() { ["password"] = password, ["returnUrl"] = url }, url);
                Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
                var shown = WebUtility.HtmlDecode(await browser.GetStringAsync(url));
                // The hidden body shows only after the right password, and the message checked
                // next shows only after the wrong one, so each attempt flips both.
                Assert.Equal(password == "open-sesame", shown.Contains(body));
                Assert.Equal(password == "guess", shown.Contains("رمز واردشده صحیح نیست."));
            }
        }
    }

    /// <summary>A clock a test sets and moves.</summary>
    internal sealed class TestClock : IClock
    {
        /// <summary>
        /// The setter lets a test move time between calls.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; }
    }
}

/*
 * Checks editor and form controls as a browser meets them: the post editor's data-config against
 * the default editor profile, plus the sanitised stored body; the SMS sign-in page with one input
 * per code digit; and the date field that schedules a page. Services are swapped where a test must
 * observe or steer them: ISmsService with CapturingSms to read the sent code, and IClock with a
 * settable clock so the scheduled publisher runs before and after the due time. HiddenFields
 * copies a form's hidden inputs so the posts match what a browser sends.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Editor;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Tests.Jobs;

public sealed class EditorAndFormControlsJobTests
{
    [Fact]
    public async Task The_post_editor_carries_the_rich_editor_with_its_profile_and_a_saved_body_keeps_the_html_the_sanitizer_allows()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("writer", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("writer");

        var page = await browser.GetStringAsync("/admin/posts/create");
        // Group 1 is the profile suffix of the editor's class and group 2 the HTML-escaped JSON in
        // data-config.
        var editor = Regex.Match(page, "<div class=\"pe pe-profile-([a-z]+)\" data-zenvavel-editor=\"\" data-config=\"([^\"]+)\"");
        Assert.True(editor.Success);
        // The page must render the registry's default profile, so its name, plugins and toolbar
        // are compared against it.
        var profile = platform.Services.GetRequiredService<IEditorProfileRegistry>().Default;
        Assert.Equal(profile.Name, editor.Groups[1].Value);
        using var config = JsonDocument.Parse(WebUtility.HtmlDecode(editor.Groups[2].Value));
        Assert.Equal("Body", config.RootElement.GetProperty("id").GetString());
        // Plugins travel as one space-separated string, while the toolbar rows stay an array in
        // the same order.
        Assert.Equal(string.Join(' ', profile.Plugins), config.RootElement.GetProperty("plugins").GetString());
        Assert.Equal(profile.Toolbar, config.RootElement.GetProperty("toolbar").EnumerateArray().Select(row => row.GetString()));
        Assert.Equal("/_content/Platform/tinymce", config.RootElement.GetProperty("baseUrl").GetString());
        Assert.Contains("/_content/Platform/tinymce/tinymce.min.js", page);
        Assert.Contains("/_content/Platform/js/zenvavel-editor.js", page);
        Assert.Contains("/_content/Platform/js/zenvavel-media-picker.js", page);

        // Starts from the form's hidden fields, then sets the visible ones; PostFormAsync adds the
        // antiforgery token from the create page.
        using var saved = await browser.PostFormAsync("/admin/posts/create", new(HiddenFields(page))
        {
            ["Title"] = "Rich",
            ["Slug"] = "rich",
            ["Body"] = "<p>Hello <strong>bold</strong> <a href=\"https://example.org/\">link</a></p><img src=\"/media/library/logo.png\" alt=\"logo.png\"><script>alert(1)</script><p onclick=\"steal()\">x</p>",
            ["intent"] = PostSaveIntents.Publish,
        });
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

        await using var scope = platform.Scope();
        // The stored body is read from the database, not from a rendered page, so this checks what
        // the sanitizer kept.
        var body = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<PostTranslation>()
            .Where(translation => translation.Slug == "rich").Select(translation => translation.Body).SingleAsync();
        Assert.Contains("<strong>bold</strong>", body);
        Assert.Contains("href=\"https://example.org/\"", body);
        // The image tag must keep its src and alt unchanged, while script elements and event
        // attributes are removed.
        Assert.Contains("<img src=\"/media/library/logo.png\" alt=\"logo.png\">", body);
        Assert.DoesNotContain("<script", body);
        Assert.DoesNotContain("onclick", body);
    }

    [Fact]
    public async Task The_sms_sign_in_page_carries_one_cell_per_digit_and_the_code_posted_cell_by_cell_signs_in()
    {
        var sms = new CapturingSms();
        // The factory hands every scope the same CapturingSms, so the code sent during the request
        // can be read here.
        await using var platform = new PlatformServices(services => services.Replace(ServiceDescriptor.Scoped<ISmsService>(_ => sms)));
        await platform.SignInAsync("mobile", "SuperAdmin");
        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // A code length of 5 should give exactly five digit inputs on the two-step page.
            Assert.True((await settings.SaveAsync(new OtpSettings { IsEnabled = true, CodeLength = 5 })).IsSuccess);
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            var user = await users.FindByNameAsync("mobile");
            // The existing user gets the mobile number that the OTP form looks up.
            user!.PhoneNumber = "09121234567";
            Assert.True((await users.UpdateAsync(user)).Succeeded);
        }

        using var browser = new Browser(platform);
        using var requested = await browser.PostFormAsync("/admin/account/otp-login", new() { ["MobileNumber"] = "09121234567" });
        Assert.Equal(HttpStatusCode.Redirect, requested.StatusCode);
        // The redirect target carries the challenge id in its query, which is read below.
        var twoStep = requested.Headers.Location!.OriginalString;
        var page = await browser.GetStringAsync(twoStep);
        Assert.Equal(5, Regex.Matches(page, "<input[^>]*data-zenvavel-otp-digit").Count);
        Assert.Contains("data-zenvavel-otp-countdown", page);
        Assert.Contains("/_content/Framework.Web/js/zenvavel-otp.js", page);

        // A list instead of a dictionary, because Code must repeat once per digit: a code of 40721
        // becomes five Code fields, 4, 0, 7, 2 and 1.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("__RequestVerificationToken", await browser.TokenAsync(twoStep)),
            new("ChallengeId", Regex.Match(twoStep, "challengeId=([0-9a-f-]+)").Groups[1].Value),
        };
        fields.AddRange(sms.LastCode!.Select(digit => new KeyValuePair<string, string>("Code", digit.ToString())));
        // Posted directly through the client because PostFormAsync takes a dictionary, which
        // cannot repeat a key; this is why the token was fetched above.
        using var signedIn = await browser.Client.PostAsync("/admin/account/two-step", new FormUrlEncodedContent(fields));
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
        using var panel = await browser.Client.GetAsync("/admin");
        // A 200 from the panel shows that the cookie from the two-step post holds a signed-in
        // session.
        Assert.Equal(HttpStatusCode.OK, panel.StatusCode);
    }

    [Fact]
    public async Task A_page_scheduled_through_its_form_with_the_date_field_goes_live_at_that_time()
    {
        // Starts at the real time but is then moved by hand; the same instance is registered as
        // IClock.
        var clock = new PagesAndPublicSiteJobTests.TestClock { UtcNow = DateTimeOffset.UtcNow };
        await using var platform = new PlatformServices(services => services.Replace(ServiceDescriptor.Singleton<IClock>(clock)));
        await platform.SignInAsync("editor", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("editor");

        var form = await browser.GetStringAsync("/admin/pages/create");
        // The attribute may come before or after the name, so either order matches.
        Assert.Matches("<input[^>]*data-zenvavel-date-calendar=\"persian\"[^>]*name=\"ScheduledAtLocal\"|<input[^>]*name=\"ScheduledAtLocal\"[^>]*data-zenvavel-date-calendar=\"persian\"", form);
        // The picker writes the Shamsi date and time in Persian digits into the field the form posts.
        using var saved = await browser.PostFormAsync("/admin/pages/create", new(HiddenFields(form))
        {
            ["Title"] = "Later",
            ["Slug"] = "later",
            ["Body"] = "<p>Later</p>",
            ["ScheduledAtLocal"] = PersianDate.Format(clock.UtcNow.AddHours(1), withTime: true),
            ["intent"] = PageSaveIntents.Schedule,
        });
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

        await using var scope = platform.Scope();
        var routes = scope.ServiceProvider.GetRequiredService<IContentRouteService>();
        var culture = scope.ServiceProvider.GetRequiredService<ICultureContext>().DefaultLanguage.Code;
        var publisher = scope.ServiceProvider.GetRequiredService<PageScheduledPublisher>();
        // Nothing is due yet, so no page is published and the slug resolves to nothing.
        Assert.Equal(0, await publisher.PublishDueAsync());
        Assert.Null(await routes.ResolveAsync(culture, "later"));
        // Moving the clock 61 minutes takes it past the scheduled hour, so exactly one page
        // becomes due.
        clock.UtcNow = clock.UtcNow.AddMinutes(61);
        Assert.Equal(1, await publisher.PublishDueAsync());
        Assert.NotNull(await routes.ResolveAsync(culture, "later"));
    }

    /// <summary>The hidden fields a browser posts with the form (identity, row version, edit culture).</summary>
    private static Dictionary<string, string> HiddenFields(string page) => Regex.Matches(page, "<input type=\"hidden\"[^>]* name=\"([^\"]+)\" value=\"([^\"]*)\"")
        .Where(field => field.Groups[1].Value != "__RequestVerificationToken")
        .DistinctBy(field => field.Groups[1].Value)
        .ToDictionary(field => field.Groups[1].Value, field => WebUtility.HtmlDecode(field.Groups[2].Value));

    /// <summary>Takes the one-time code the sign-in sends instead of a gateway.</summary>
    private sealed class CapturingSms : ISmsService
    {
        /// <summary>
        /// Null until a code has been sent.
        /// </summary>
        public string? LastCode { get; private set; }

        public Task<Result<SmsSendOutcome>> SendNowAsync(SmsSendRequest request, CancellationToken cancellationToken = default)
        {
            // The code parameter is turned into ASCII digits, because it may be sent in Persian
            // digits.
            LastCode = PersianDate.ToAsciiDigits(request.Parameters.Single(parameter => parameter.Name == "code").Text);
            // A success with a fresh message id is enough for the sign-in to continue.
            return Task.FromResult(Result.Success(new SmsSendOutcome(Guid.NewGuid(), default, null)));
        }

        /// <summary>
        /// The remaining members throw, so a sign-in that sends by any other path fails the test.
        /// </summary>
        public Task<Result<SmsReceipt>> SendAsync(SmsSendRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<Result<SmsReceipt>> SendToUserAsync(Guid userId, string templateCode, object? parameters = null,
            SmsPriority priority = SmsPriority.High, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<Result> CancelAsync(Guid messageId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}

/*
 * Drives the running platform through Browser and bearer calls to check panel access, TOTP
 * enrolment and sign-in, and the email-confirmation hold on registration. Each test builds its own
 * PlatformServices, seeds users and settings inside a service scope, then acts only over HTTP and
 * reads redirects, status codes and markup. Code recomputes authenticator codes from the Base32
 * secret that the setup page shows, so one secret answers both the enrolment and the later sign-in
 * challenge. The registration test swaps IJobService for a recording proxy, so the confirmation
 * mail is captured as job arguments rather than sent.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Platform.Features.Notifications;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class AdminAndAccountJobTests
{
    [Fact]
    public async Task The_admin_dashboard_and_the_panel_menu_api_list_what_the_user_may_open_and_refuse_a_user_without_panel_access()
    {
        await using var platform = new PlatformServices();
        // Each name must be seeded through platform.SignInAsync before a Browser signs it in,
        // since Browser.SignInAsync only logs in an existing user with the default password.
        await platform.SignInAsync("admin", "SuperAdmin");
        await platform.SignInAsync("member");
        using var admin = new Browser(platform);
        await admin.SignInAsync("admin");
        Assert.Contains("href=\"/admin/pages\"", await admin.GetStringAsync("/admin"));
        using var member = new Browser(platform);
        await member.SignInAsync("member");
        // Any status other than 200 counts as refusal here, so a redirect to the login page or a
        // 403 both pass.
        using (var refused = await member.Client.GetAsync("/admin"))
        {
            Assert.NotEqual(HttpStatusCode.OK, refused.StatusCode);
        }

        const string Menu = "/api/core/panel/menu?panel=admin";
        // The menu API is called with a bearer token instead of the cookie session; the admin's
        // JSON must list /admin/pages, while the member's call must get 403.
        Assert.Contains("\"/admin/pages\"", await platform.SendAsync(await platform.BearerAsync("admin"), HttpMethod.Get, Menu, HttpStatusCode.OK));
        await platform.SendAsync(await platform.BearerAsync("member"), HttpMethod.Get, Menu, HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task A_user_enrols_totp_from_profile_security_and_then_signs_in_by_password_and_only_the_right_code()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("sara");
        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var twoFactor = await settings.GetAsync<TwoFactorSettings>();
            // The Optional policy lets sara enrol a second factor by choice, and the saved
            // settings apply to the sign-ins below.
            twoFactor.Policy = TwoFactorPolicyMode.Optional;
            Assert.True((await settings.SaveAsync(twoFactor)).IsSuccess);
        }

        using var browser = new Browser(platform);
        // A wrong password re-renders the login page with 200 instead of redirecting, which is how
        // a refused login shows in these tests.
        using (var wrong = await browser.PostFormAsync("/admin/account/login", new() { ["UserName"] = "sara", ["Password"] = "not-it" }))
        {
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        }

        await browser.SignInAsync("sara");
        // The start form's token is read from the security page, where its button lives; success
        // redirects to the setup page.
        using (var start = await browser.PostFormAsync("/my/profile/security/totp/start", [], "/my/profile/security"))
        {
            Assert.EndsWith("/totp/setup", start.Headers.Location?.OriginalString);
        }

        var setup = await browser.GetStringAsync("/my/profile/security/totp/setup");
        // The secret is the text of the first code element, with whitespace removed because the
        // page shows it in groups.
        var secret = Regex.Replace(Regex.Match(setup, "<code>([^<]+)</code>").Groups[1].Value, "\\s", string.Empty);
        // The current 30-second TOTP step, counted from the Unix epoch.
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        using (var confirmed = await browser.PostFormAsync("/my/profile/security/totp/confirm", new() { ["Code"] = Code(secret, step) }, "/my/profile/security/totp/setup"))
        {
            Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
            Assert.Contains("کدهای بازیابی", await confirmed.Content.ReadAsStringAsync());
            // Exactly one Set-Cookie must set zenvavel.auth, and it must carry no expires
            // attribute, so the refreshed auth cookie is a session cookie.
            Assert.DoesNotContain("expires=", Assert.Single(confirmed.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith("zenvavel.auth=")), StringComparison.OrdinalIgnoreCase);
        }

        using var again = new Browser(platform);
        // A fresh Browser starts with an empty cookie jar, so the password alone now leads to the
        // two-factor page instead of into the panel.
        Assert.StartsWith("/admin/account/two-factor", await again.SignInAsync("sara"));

        // A guessed code is refused with the form re-rendered at 200, not a redirect.
        using (var guessed = await again.PostFormAsync("/admin/account/two-factor", new() { ["Code"] = "000000" }))
        {
            Assert.Equal(HttpStatusCode.OK, guessed.StatusCode);
        }

        // The code for the next step (step + 1) is sent, not the one spent on confirmation; the
        // test expects it to be accepted with a redirect.
        using (var second = await again.PostFormAsync("/admin/account/two-factor", new() { ["Code"] = Code(secret, step + 1) }))
        {
            Assert.Equal(HttpStatusCode.Redirect, second.StatusCode);
        }

        using var profile = await again.Client.GetAsync("/my/profile/security");
        Assert.Equal(HttpStatusCode.OK, profile.StatusCode);
    }

    [Fact]
    public async Task A_self_registration_waits_for_its_email_confirmation_before_the_new_member_may_sign_in()
    {
        // A DispatchProxy over IJobService that records its calls in JobStore.Calls; registered as
        // a singleton, it captures the registration's mail job so the job can be read back below.
        var jobs = DispatchProxy.Create<IJobService, PlatformServicesJobTests.JobStore>();
        await using var platform = new PlatformServices(services => services.AddSingleton(jobs));
        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            Assert.True((await settings.SaveAsync(new EmailSettings { Host = "127.0.0.1", Port = 25, UseSsl = false, FromAddress = "site@example.test" })).IsSuccess);
            // Required confirmation with a mandatory, verified email holds a new account until its
            // email link is followed.
            Assert.True((await settings.SaveAsync(new RegistrationConfirmationSettings { Mode = RegistrationConfirmationMode.Required, RequireEmailAtRegistration = true, RequireVerifiedEmail = true })).IsSuccess);
        }

        using var browser = new Browser(platform);
        using (var registered = await browser.PostFormAsync("/admin/account/register", new()
        {
            ["FirstName"] = "Sara", ["LastName"] = "Ahmadi", ["MobileNumber"] = "09121234567", ["Email"] = "sara@example.test",
            ["Password"] = "Passw0rd!Strong", ["ConfirmPassword"] = "Passw0rd!Strong", ["AcceptTerms"] = "true",
        }))
        {
            Assert.StartsWith("/admin/account/registration-pending", registered.Headers.Location?.OriginalString);
        }

        using var held = new Browser(platform);
        // Signing in with the mobile number and the right password still redirects, but to the
        // pending page, not into the site.
        Assert.StartsWith("/admin/account/registration-pending", await held.SignInAsync("09121234567"));

        // Exactly one Enqueue call must have been made; its first argument is the mail job, whose
        // To must hold only the registered address.
        var mail = (SendEmailJobArgs)Assert.Single(((PlatformServicesJobTests.JobStore)(object)jobs).Calls, call => call.Name == nameof(IJobService.Enqueue)).Args[0]!;
        Assert.Equal(["sara@example.test"], mail.To);
        // The first href in the mail body is the confirmation link. It is HTML-decoded because the
        // body escapes & as &amp;, and only its path and query are requested, so the host in the
        // link does not matter.
        var link = new Uri(WebUtility.HtmlDecode(Regex.Match(mail.HtmlBody, "href=\"([^\"]+)\"").Groups[1].Value));
        using (var confirmed = await browser.Client.GetAsync(link.PathAndQuery))
        {
            Assert.Equal(HttpStatusCode.Redirect, confirmed.StatusCode);
        }

        using var allowed = new Browser(platform);
        Assert.DoesNotContain("registration-pending", await allowed.SignInAsync("09121234567"));
    }

    [Fact]
    public async Task A_wrong_password_for_an_account_awaiting_confirmation_is_refused_like_any_other()
    {
        await using var platform = new PlatformServices();
        await using (var scope = platform.Scope())
        {
            Assert.True((await scope.ServiceProvider.GetRequiredService<ISettingsService>().SaveAsync(new RegistrationConfirmationSettings { Mode = RegistrationConfirmationMode.Required })).IsSuccess);
            // The account is created directly through UserManager, not through registration, so no
            // email confirmation has taken place.
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>().CreateAsync(new AppUser { UserName = "sara", IsActive = true }, "Passw0rd!Strong")).Succeeded);
        }

        using var guesser = new Browser(platform);
        using (var refused = await guesser.PostFormAsync("/admin/account/login", new() { ["UserName"] = "sara", ["Password"] = "Wrong!Passw0rd" }))
        {
            // The wrong password gets the same re-rendered 200 form as any failed login, not the
            // pending page.
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        }

        using var owner = new Browser(platform);
        // Only the right password leads to the page saying the account waits for confirmation.
        Assert.StartsWith("/admin/account/registration-pending", await owner.SignInAsync("sara"));
    }

    [Fact]
    public async Task While_registrations_must_be_confirmed_an_account_an_administrator_created_signs_in()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("chief", "SuperAdmin");
        await using (var scope = platform.Scope(admin))
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            Assert.True((await settings.SaveAsync(new RegistrationConfirmationSettings { Mode = RegistrationConfirmationMode.Required })).IsSuccess);
            // Created by an administrator through UserAdminService in the admin's scope; the test
            // expects this account to skip the confirmation hold.
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserAdminService>().CreateAsync(new UserCreateModel
            {
                UserName = "staff", Email = "staff@example.com", Password = "Passw0rd!Strong",
            })).IsSuccess);
        }

        using var staff = new Browser(platform);
        Assert.DoesNotContain("registration-pending", await staff.SignInAsync("staff"));
    }

    /// <summary>The RFC 6238 code an authenticator app shows for a Base32 secret at a 30-second step.</summary>
    private static string Code(string secret, long step)
    {
        // Each Base32 letter becomes its alphabet index written as five bits, after trailing
        // padding is trimmed and letters are upper-cased: a 16-letter secret gives 80 bits, a
        // 32-letter one 160.
        var bits = string.Concat(secret.TrimEnd('=').Select(letter => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(char.ToUpperInvariant(letter)), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes, and leftover bits are dropped: 80 bits give a
        // 10-byte key.
        var key = Enumerable.Range(0, bits.Length / 8).Select(index => Convert.ToByte(bits.Substring(index * 8, 8), 2)).ToArray();
        var counter = new byte[8];
        // The counter is the step as an 8-byte big-endian number.
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        // Dynamic truncation: the low four bits of the last hash byte pick an offset (a last byte
        // of 0x5A gives 10), four bytes from there are read big-endian, the sign bit is masked
        // off, and the remainder modulo 1,000,000 is padded to six digits.
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}

/*
 * Exercises identity through the running platform: role permissions checked per request scope,
 * token sign-in and refresh over the HTTP API, and the return URL kept across a staged two-factor
 * sign-in. Each test builds its own PlatformServices and signs users in through it. It then opens
 * scopes bound to a signed-in principal or to none, so what one scope writes is what a later
 * request would see. PostAsync is the shared path for JSON API calls and hands back the status
 * together with the response's "data" member.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class IdentityJobTests
{
    [Fact]
    public async Task A_role_grants_its_permissions_to_its_members_and_a_changed_grant_applies_at_once()
    {
        await using var platform = new PlatformServices();
        await using (var scope = platform.Scope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleAdminService>();
            Assert.True((await roles.CreateAsync(new RoleEditModel { Name = "Editors", SelectedPermissionNames = ["content.pages.view"] })).IsSuccess);
        }

        // The stranger gets no role and is the control case, showing that the grant reaches only
        // members of Editors.
        var editor = await platform.SignInAsync("editor", "Editors");
        var stranger = await platform.SignInAsync("stranger");
        await using (var scope = platform.Scope(editor))
        {
            var checker = scope.ServiceProvider.GetRequiredService<IPermissionChecker>();
            Assert.True(await checker.IsGrantedAsync("content.pages.view"));
            Assert.False(await checker.IsGrantedAsync("content.pages.publish"));

            var roles = scope.ServiceProvider.GetRequiredService<RoleAdminService>();
            var role = await scope.ServiceProvider.GetRequiredService<RoleManager<AppRole>>().FindByNameAsync("Editors");
            // The update replaces the selected permissions rather than adding to them, as the next
            // scope confirms: view is gone and publish is present.
            Assert.True((await roles.UpdateAsync(new RoleEditModel { Id = role!.Id, Name = "Editors", SelectedPermissionNames = ["content.pages.publish"] })).IsSuccess);
        }

        // A fresh scope for the same principal, with no new sign-in, must see the new grant, so
        // permissions are not fixed at sign-in time.
        await using (var scope = platform.Scope(editor))
        {
            var checker = scope.ServiceProvider.GetRequiredService<IPermissionChecker>();
            Assert.False(await checker.IsGrantedAsync("content.pages.view"));
            Assert.True(await checker.IsGrantedAsync("content.pages.publish"));
        }

        await using (var scope = platform.Scope(stranger))
        {
            Assert.False(await scope.ServiceProvider.GetRequiredService<IPermissionChecker>().IsGrantedAsync("content.pages.view"));
        }
    }

    [Fact]
    public async Task Api_sign_in_issues_tokens_a_refresh_rotates_them_and_replaying_a_spent_one_ends_the_family()
    {
        await using var platform = new PlatformServices();
        // The literal password posted below is expected to be the one SignInAsync gives the
        // account.
        await platform.SignInAsync("api-user");

        // A wrong password answers 401, and the body is still parsed by PostAsync, whose data is
        // then default.
        var (wrong, _) = await PostAsync(platform, "/api/auth/token", new { userName = "api-user", password = "not-the-password" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong);
        var (status, first) = await PostAsync(platform, "/api/auth/token", new { userName = "api-user", password = "Passw0rd!Strong" });
        Assert.Equal(HttpStatusCode.OK, status);

        using var me = new HttpRequestMessage(HttpMethod.Get, "/api/core/account/me");
        me.Headers.Authorization = new AuthenticationHeaderValue("Bearer", first.GetProperty("accessToken").GetString());
        using var answer = await platform.Client.SendAsync(me);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);

        // The first refresh token is kept so it can be replayed after it has been spent.
        var spent = first.GetProperty("refreshToken").GetString();
        var (rotated, second) = await PostAsync(platform, "/api/auth/refresh", new { refreshToken = spent });
        Assert.Equal(HttpStatusCode.OK, rotated);
        Assert.NotEqual(spent, second.GetProperty("refreshToken").GetString());

        // Replaying the spent token fails, and afterwards even the freshly rotated token is
        // refused: one replay revokes every token descended from that sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(platform, "/api/auth/refresh", new { refreshToken = spent })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(platform, "/api/auth/refresh", new { refreshToken = second.GetProperty("refreshToken").GetString() })).Status);
    }

    [Fact]
    public async Task A_staged_two_factor_sign_in_keeps_an_app_relative_return_url_only_while_it_stays_on_the_site()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("sara");
        // Each pair is a requested return URL and the one expected back: the app-relative path is
        // kept, while the '~//' and '~/\' forms, which browsers read as pointing at another host,
        // fall back to /admin.
        foreach (var (requested, kept) in new[] { ("~/my/orders", "~/my/orders"), ("~//example.com/my", "/admin"), ("~/\\example.com/my", "/admin") })
        {
            string pending;
            await using (var scope = platform.Scope())
            {
                var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
                var user = await users.FindByNameAsync("sara");
                Assert.True((await users.SetTwoFactorEnabledAsync(user!, true)).Succeeded);
                // With two-factor switched on for the user, the primary sign-in is expected to
                // stop at enrollment and write the pending state to a cookie instead of signing
                // in.
                Assert.Equal(CoordinatedSignInOutcome.RequiresEnrollment, await scope.ServiceProvider
                    .GetRequiredService<ITwoFactorSignInCoordinator>().SignInAfterPrimaryAsync(user!, false, "password", requested));
                // Keeps only the name=value part of each Set-Cookie header, before the first ';',
                // and requires exactly one pending cookie.
                pending = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Response.Headers.SetCookie
                    .Select(cookie => cookie!.Split(';')[0]).Single(cookie => cookie.StartsWith("zenvavel.two-factor.pending=", StringComparison.Ordinal));
            }

            await using (var scope = platform.Scope())
            {
                // A new scope with that cookie on its request acts as the browser's next request,
                // so the return URL has to survive the round trip through the cookie.
                scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request.Headers.Cookie = pending;
                Assert.Equal(kept, (await scope.ServiceProvider.GetRequiredService<ITwoFactorSignInCoordinator>().GetPendingAsync())?.ReturnUrl);
            }
        }
    }

    /// <summary>
    /// Returns the status and a clone of the body's "data" member, or a default JsonElement when
    /// there is none, as with the 401 answers; the clone stays usable apart from the parsed
    /// document.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Data)> PostAsync(PlatformServices platform, string path, object body)
    {
        using var answer = await platform.Client.PostAsJsonAsync(path, body);
        var text = await answer.Content.ReadAsStringAsync();
        // An empty body fails here with the path and status as the message, before parsing could
        // throw a less telling error.
        Assert.True(text.Length > 0, $"{path}: {answer.StatusCode}");
        var json = JsonDocument.Parse(text).RootElement;
        return (answer.StatusCode, json.TryGetProperty("data", out var data) ? data.Clone() : default);
    }
}

/*
 * Works the developer and maintenance settings pages through a signed-in Browser and checks their
 * effect on requests that carry no session. An issued token must authenticate the package endpoint
 * until it is revoked, and the maintenance switch must close the site and open it again.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace Zenvavel.Tests.Jobs;

public sealed class DeveloperAndMaintenanceJobTests
{
    [Fact]
    public async Task A_developer_token_issued_on_the_page_is_shown_once_authenticates_a_deployment_and_stops_after_revocation()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("dev", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("dev");

        using var issued = await browser.PostFormAsync("/admin/settings/developer/tokens", new() { ["name"] = "ci" }, "/admin/settings/developer");
        // The secret is read from the page returned by the issue post; it starts with pshd_.
        var secret = Regex.Match(await issued.Content.ReadAsStringAsync(), "id=\"issued-secret\" dir=\"ltr\">(pshd_[^<]+)<").Groups[1].Value;
        Assert.NotEmpty(secret);

        // Posts a multipart body holding only a note field, with the secret as the bearer token,
        // so the call gets past authentication but carries no package.
        async Task<HttpStatusCode> DeployAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/developer/packages/plugin") { Content = new MultipartFormDataContent { { new StringContent("x"), "note" } } };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            using var answer = await platform.Client.SendAsync(request);
            return answer.StatusCode;
        }

        // Accepted as a token; the missing package is what is refused (and logged).
        Assert.Equal(HttpStatusCode.BadRequest, await DeployAsync());
        var page = await browser.GetStringAsync("/admin/settings/developer");
        // The settings page no longer shows the secret, and it lists the deployment call as
        // Refused.
        Assert.DoesNotContain(secret, page);
        Assert.Contains("<td>Refused</td>", page);

        // The GUID in the revoke link names the token just issued, the only one on the page.
        var id = Regex.Match(page, "tokens/([0-9a-f-]{36})/revoke").Groups[1].Value;
        using var revoked = await browser.PostFormAsync($"/admin/settings/developer/tokens/{id}/revoke", [], "/admin/settings/developer");
        Assert.Equal(HttpStatusCode.Redirect, revoked.StatusCode);
        // After revocation the same call gets 401, so the token is no longer accepted at all.
        Assert.Equal(HttpStatusCode.Unauthorized, await DeployAsync());
    }

    [Fact]
    public async Task The_maintenance_switch_set_on_the_page_closes_the_site_with_503_and_retry_after_and_opens_it_again()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("ops", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("ops");

        // Only Mode differs between the two posts; the retry delay, the bypass options and the
        // headline stay the same.
        Dictionary<string, string> Form(string mode) => new()
        {
            ["Mode"] = mode, ["RetryAfterSeconds"] = "600", ["AllowBypassPermission"] = "true", ["BypassQueryKey"] = "preview", ["Headline"] = "Back soon",
        };

        using var on = await browser.PostFormAsync("/admin/settings/maintenance", Form("Maintenance"));
        Assert.Equal(HttpStatusCode.Redirect, on.StatusCode);
        // platform.Client carries no session, so it sees the site as a visitor does.
        using (var closed = await platform.Client.GetAsync("/"))
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, closed.StatusCode);
            // The saved RetryAfterSeconds of 600 comes back as the Retry-After delta.
            Assert.Equal(TimeSpan.FromSeconds(600), closed.Headers.RetryAfter?.Delta);
        }

        using var off = await browser.PostFormAsync("/admin/settings/maintenance", Form("Off"));
        Assert.Equal(HttpStatusCode.Redirect, off.StatusCode);
        using var open = await platform.Client.GetAsync("/");
        Assert.NotEqual(HttpStatusCode.ServiceUnavailable, open.StatusCode);
    }
}

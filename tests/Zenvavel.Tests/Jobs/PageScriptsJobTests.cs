/*
 * Fetches two admin pages as a signed-in SuperAdmin and checks that the nonce on an inline script
 * tag is one the page's Content-Security-Policy header allows.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Zenvavel.Tests.Jobs;

public sealed class PageScriptsJobTests
{
    [Fact]
    public async Task The_inline_scripts_that_post_carry_the_nonce_the_pages_script_policy_allows()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("boss", "SuperAdmin");
        using var admin = new Browser(platform);
        await admin.SignInAsync("boss");

        foreach (var path in new[] { "/admin/media/toolchain", "/admin/forms/create" })
        {
            using var response = await admin.Client.GetAsync(path);
            var policy = string.Join(' ', response.Headers.GetValues("Content-Security-Policy"));
            var page = await response.Content.ReadAsStringAsync();
            // The nonce is HTML-decoded because an attribute value may be encoded while the header
            // carries it raw; if no tag matches, this gives an empty string, which the next
            // assertion rejects.
            var nonce = WebUtility.HtmlDecode(Regex.Match(page, "<script nonce=\"([^\"]+)\">").Groups[1].Value);
            Assert.NotEmpty(nonce);
            Assert.Contains($"'nonce-{nonce}'", policy);
        }
    }
}

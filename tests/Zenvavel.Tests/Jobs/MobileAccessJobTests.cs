/*
 * Tests mobile device pairing end to end. An admin issues a pairing code through the settings
 * page, a device pairs once by proving possession of a fresh P-256 key, and later requests need
 * both the bearer token and a signed proof from that key. Proof builds the signed JWT, and Hash
 * gives the lowercase hex SHA-256 that the proof uses for the key thumbprint and for the pairing
 * binding.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.MobileAccess;

namespace Zenvavel.Tests.Jobs;

public sealed class MobileAccessJobTests
{
    [Fact]
    public async Task A_pairing_code_pairs_one_device_that_proves_its_key_and_the_device_then_reads_the_site_status_with_a_signed_request()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using (var scope = platform.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var mobile = await settings.GetAsync<MobileAccessSettings>();
            // Two-factor for pairing is switched off and saved before any code is issued; the rest
            // of the test runs with that setting.
            mobile.RequireTwoFactorForPairing = false;
            Assert.True((await settings.SaveAsync(mobile)).IsSuccess);
        }

        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");
        using var issued = await browser.PostFormAsync("/admin/settings/mobile/codes", new() { ["name"] = "Phone", ["userId"] = admin.FindFirstValue(ClaimTypes.NameIdentifier)! }, "/admin/settings/mobile");
        // The issued connection string is scraped from the page's code element and HTML-decoded.
        var connect = WebUtility.HtmlDecode(Regex.Match(await issued.Content.ReadAsStringAsync(), "<code dir=\"ltr\">([^<]+)</code>").Groups[1].Value);
        // The secret is the second '|'-separated field of the base64url text after the first dot.
        var secret = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(connect[(connect.IndexOf('.') + 1)..])).Split('|')[1];

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // The pair proof binds the hash of the secret through bnd, and each call builds a new
        // proof with its own jti and iat.
        async Task<HttpResponseMessage> PairAsync() => await platform.Client.PostAsJsonAsync("/api/mobile/pair", new
        {
            code = secret, publicKey, proof = Proof(key, "POST", new Uri(platform.Client.BaseAddress!, "/api/mobile/pair"), Hash(secret)),
            deviceName = "Phone", platform = "android", model = "test", appVersion = "1.0.0",
        });

        using var paired = await PairAsync();
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var token = JsonDocument.Parse(await paired.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("token").GetProperty("accessToken").GetString();
        // Pairing again with the same code is refused, so one code pairs only one device.
        using (var again = await PairAsync())
        {
            Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
        }

        async Task<HttpStatusCode> StatusAsync(bool signed)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/mobile/status");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (signed)
            {
                request.Headers.Add("X-Zenvavel-Proof", Proof(key, "GET", new Uri(platform.Client.BaseAddress!, "/api/mobile/status"), null));
            }

            using var answer = await platform.Client.SendAsync(request);
            return answer.StatusCode;
        }

        // The bearer token alone is refused; with an unbound GET proof for the status URL the same
        // token passes.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(signed: false));
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(signed: true));
    }

    /// <summary>The device proof the app sends: an ES256-signed JWT naming the request and the key's thumbprint.</summary>
    private static string Proof(ECDsa key, string method, Uri target, string? binding)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "zenvavel-device-proof+jwt" }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            htm = method, htu = target.ToString(), iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), jti = Guid.NewGuid().ToString("N"),
            jkt = Hash(key.ExportSubjectPublicKeyInfo()), bnd = binding,
        }));
        // ES256 in a JWT takes the fixed r||s signature form, hence IeeeP1363 rather than DER; the
        // signing input is the ASCII text header.payload.
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return header + "." + payload + "." + Base64Url.EncodeToString(signature);
    }

    private static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

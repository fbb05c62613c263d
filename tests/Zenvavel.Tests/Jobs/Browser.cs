using System.Net;
using System.Text.RegularExpressions;

namespace Zenvavel.Tests.Jobs;

/// <summary>
/// A user's browser on the started program: one cookie jar, no automatic redirects, and forms posted with the
/// antiforgery token of the page they were read from. The program's cookies are Secure, so the jar keeps them
/// over the test's plain-HTTP loopback itself.
/// </summary>
public sealed partial class Browser : IDisposable
{
    private readonly HttpClient _client;

    public Browser(PlatformServices platform)
    {
        _client = new HttpClient(new CookieJar { InnerHandler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false } })
        {
            BaseAddress = platform.Client.BaseAddress,
        };
    }

    public HttpClient Client => _client;

    /// <summary>Signs in through the login form as an existing user; returns where the form sends them next.</summary>
    public async Task<string?> SignInAsync(string userName, string password = "Passw0rd!Strong")
    {
        using var answer = await PostFormAsync("/admin/account/login", new() { ["UserName"] = userName, ["Password"] = password });
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        return answer.Headers.Location?.OriginalString;
    }

    public Task<string> GetStringAsync(string path) => _client.GetStringAsync(path);

    /// <summary>GETs <paramref name="formPage"/> (default <paramref name="path"/>), then posts the fields with its token.</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string path, Dictionary<string, string> fields, string? formPage = null)
    {
        var token = Token(await _client.GetStringAsync(formPage ?? path));
        if (token.Length > 0 && !fields.ContainsKey("__RequestVerificationToken"))
        {
            fields["__RequestVerificationToken"] = token;
        }

        return await _client.PostAsync(path, new FormUrlEncodedContent(fields));
    }

    /// <summary>The antiforgery token of a page, for scripts' posts (header RequestVerificationToken).</summary>
    public async Task<string> TokenAsync(string page) => Token(await _client.GetStringAsync(page));

    /// <summary>The antiforgery token in a page's markup (empty when it has none).</summary>
    public static string Token(string page) => WebUtility.HtmlDecode(TokenPattern().Match(page).Groups[1].Value);

    [GeneratedRegex("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"")]
    private static partial Regex TokenPattern();

    public void Dispose() => _client.Dispose();

    private sealed class CookieJar : DelegatingHandler
    {
        private readonly Dictionary<string, string> _cookies = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_cookies.Count > 0)
            {
                request.Headers.Add("Cookie", string.Join("; ", _cookies.Select(cookie => $"{cookie.Key}={cookie.Value}")));
            }

            var response = await base.SendAsync(request, cancellationToken);
            foreach (var header in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
            {
                var pair = header.Split(';')[0].Split('=', 2);
                if (pair[1].Length == 0 || header.Contains("expires=Thu, 01 Jan 1970", StringComparison.OrdinalIgnoreCase))
                {
                    _cookies.Remove(pair[0]);
                }
                else
                {
                    _cookies[pair[0]] = pair[1];
                }
            }

            return response;
        }
    }
}

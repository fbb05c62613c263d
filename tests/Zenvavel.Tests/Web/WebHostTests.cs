/*
 * Starts the real web host the way the program does, with AddZenvavel, UseZenvavel and no
 * database, on a loopback port, and checks maintenance mode over actual HTTP. MaintenanceModeState
 * is taken from the host's services, so switching it on and off changes how the running pipeline
 * answers requests.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Web;
using Zenvavel.Framework.Web.Runtime;

namespace Zenvavel.Tests.Web;

/// <summary>The host as the program starts it (AddZenvavel, UseZenvavel) with no database configured.</summary>
public sealed class WebHostTests : IAsyncLifetime
{
    private readonly string _contentRoot = Directory.CreateTempSubdirectory("zenvavel-web-").FullName;
    private WebApplication _app = null!;
    private HttpClient _client = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = _contentRoot,
            EnvironmentName = Environments.Production,
            ApplicationName = typeof(ZenvavelWebExtensions).Assembly.GetName().Name,
        });
        // Port 0 lets the operating system choose a free port; after StartAsync, Urls reports the
        // address actually bound.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.AddZenvavel();
        _app = builder.Build();
        _app.UseZenvavel();
        _app.MapGet("/alive", () => "ok");
        await _app.StartAsync();

        var address = _app.Urls.First();
        // Redirects are not followed, so raw statuses are asserted, and cookies are not stored, so
        // the maintenance pass is sent only where a test adds it by hand.
        _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(address) };
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_contentRoot, recursive: true);
    }

    [Fact]
    public async Task Maintenance_answers_503_except_to_its_operator_and_allowed_paths()
    {
        var state = _app.Services.GetRequiredService<MaintenanceModeState>();
        // Begin returns a pass string for its operator; a second Begin while maintenance is active
        // returns null.
        var pass = state.Begin("test", "restoring", estimatedMinutes: 5);
        Assert.NotNull(pass);
        Assert.Null(state.Begin("other", "second", 5));
        try
        {
            using var visitor = await _client.GetAsync("/about");
            // Ordinary pages answer 503 and carry a Retry-After header.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, visitor.StatusCode);
            Assert.NotNull(visitor.Headers.RetryAfter);

            using var probe = await _client.GetAsync("/alive");
            Assert.Equal(HttpStatusCode.OK, probe.StatusCode);

            using var asset = await _client.GetAsync("/_content/Framework.Web/js/zenvavel-otp.js");
            // Asserted only as not 503, so any other status, a 404 included, is accepted.
            Assert.NotEqual(HttpStatusCode.ServiceUnavailable, asset.StatusCode);

            using var request = new HttpRequestMessage(HttpMethod.Get, "/about");
            // Sending the pass as the maintenance cookie lets the operator through to the normal
            // pipeline.
            request.Headers.Add("Cookie", "__zenvavel_maintenance=" + pass);
            using var operatorAnswer = await _client.SendAsync(request);
            Assert.NotEqual(HttpStatusCode.ServiceUnavailable, operatorAnswer.StatusCode);

            // Only the name that began maintenance can end it.
            Assert.False(state.End("other"));
        }
        finally
        {
            // Ending in finally lifts maintenance even if an assertion above fails, so the closing
            // check and disposal see a normal host.
            Assert.True(state.End("test"));
        }

        using var after = await _client.GetAsync("/about");
        Assert.NotEqual(HttpStatusCode.ServiceUnavailable, after.StatusCode);
    }
}

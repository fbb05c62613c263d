using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;

namespace Zenvavel.Tests.Host;

/// <summary>
/// The program as Program.cs builds it, started as the README starts it (no database configured):
/// it serves the installer and the health probes, and the installer's own checks refuse.
/// </summary>
public sealed class ProgramStartTests : IClassFixture<ProgramStartTests.Factory>
{
    private readonly HttpClient _client;

    public ProgramStartTests(Factory factory) =>
        _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public sealed class Factory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseEnvironment(Environments.Production);
    }

    [Fact]
    public async Task Without_a_database_the_program_serves_the_installer_and_the_probes()
    {
        using var home = await _client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
        Assert.Equal("/installer", home.Headers.Location?.OriginalString);

        using var installer = await _client.GetAsync("/installer");
        Assert.Equal(HttpStatusCode.OK, installer.StatusCode);
        Assert.Contains("action=\"/installer/install\"", await installer.Content.ReadAsStringAsync());

        foreach (var probe in new[] { "/health", "/alive" })
        {
            using var answer = await _client.GetAsync(probe);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        }
    }

    [Fact]
    public async Task The_installer_checks_refuse_a_blank_field_the_licence_and_an_unreachable_database()
    {
        var blank = await PostAsync("/installer/test-connection", ("Database.Server", ""), ("Database.Database", "Zenvavel"), ("Database.UserName", "sa"));
        Assert.Equal(JsonValueKind.Array, blank.GetProperty("errors").GetProperty("Database.Server").ValueKind);

        // The update server is the stand-in (refuses) or is not running (unreachable): either way no licence.
        await PostAsync("/installer/license-check", ("mode", "Free"));

        // Nothing listens on port 1 of the loopback.
        await PostAsync("/installer/test-connection", ("Database.Server", "127.0.0.1,1"), ("Database.Database", "Zenvavel"), ("Database.UserName", "sa"));
    }

    private async Task<JsonElement> PostAsync(string path, params (string Name, string Value)[] fields)
    {
        // The installer page's antiforgery token, as its script posts it.
        var token = Regex.Match(await _client.GetStringAsync("/installer"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var content = new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Name, field.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", WebUtility.HtmlDecode(token))));
        using var answer = await _client.PostAsync(path, content);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, answer.StatusCode);
        var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.Clone();
        Assert.False(json.GetProperty("success").GetBoolean());
        return json;
    }
}

using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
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
            builder.UseEnvironment(Environments.Production).ConfigureAppConfiguration(configuration =>
                configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Zenvavel:Updates:ServiceUrl"] = "http://127.0.0.1:1/" }));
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
            Assert.True(answer.Headers.Contains("Content-Security-Policy"));
        }
    }

    [Fact]
    public async Task The_installer_refuses_a_blank_field_an_unreachable_database_and_without_a_licence_the_install_itself()
    {
        var blank = await PostAsync("/installer/test-connection", ("Database.Server", ""), ("Database.Database", "Zenvavel"), ("Database.UserName", "sa"));
        Assert.Equal(JsonValueKind.Array, blank.GetProperty("errors").GetProperty("Database.Server").ValueKind);

        // The update server setting points at loopback port 1, where nothing listens: no licence.
        var licence = await PostAsync("/installer/license-check", ("mode", "Free"));
        Assert.Equal("ارتباط با سرویس کنترل نسخه برقرار نشد.", licence.GetProperty("message").GetString());

        var database = await PostAsync("/installer/test-connection", ("Database.Server", "127.0.0.1,1"), ("Database.Database", "Zenvavel"), ("Database.UserName", "sa"));
        // The SQL client's own refusal, with its number (the generic branch names none).
        Assert.StartsWith("اتصال به پایگاه‌داده ناموفق بود (کد خطا: ", database.GetProperty("message").GetString());

        // The install itself stops at the site's registration with the update server, before any database work.
        var install = await PostAsync("/installer/install", ("Database.Server", "127.0.0.1,1"), ("Database.Database", "Zenvavel"), ("Database.UserName", "sa"),
            ("Database.Password", "Passw0rd!Strong"), ("SiteTitle", "Zenvavel"), ("Culture", "fa-IR"), ("LicenseMode", "Free"), ("AdminEmail", "admin@example.com"),
            ("AdminUserName", "admin"), ("AdminPassword", "Passw0rd!Strong"), ("AdminPasswordConfirm", "Passw0rd!Strong"));
        Assert.StartsWith("ثبت سایت در سرویس کنترل نسخه انجام نشد", install.GetProperty("message").GetString());
    }

    private async Task<JsonElement> PostAsync(string path, params (string Name, string Value)[] fields)
    {
        // The installer page's antiforgery token, as its script posts it.
        var token = Jobs.Browser.Token(await _client.GetStringAsync("/installer"));
        using var content = new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Name, field.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", token)));
        using var answer = await _client.PostAsync(path, content);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, answer.StatusCode);
        var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.Clone();
        Assert.False(json.GetProperty("success").GetBoolean());
        return json;
    }
}

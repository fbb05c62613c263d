/*
 * Tests operational features, each against its own PlatformServices: a workflow designed,
 * published, started and resumed; page autosave with its version check; site-transfer grants and
 * the hello call that opens a receive session; and a media backup run as a queued job. Service
 * calls go through scopes bound to the signed-in admin. The transfer and backup tests drive the
 * admin pages through a Browser and read codes and ids out of the HTML and JSON they return.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class OperationsJobTests
{
    [Fact]
    public async Task A_published_workflow_runs_on_the_programs_stores_and_resumes_only_with_the_input_it_waits_for()
    {
        // Workflows are off unless this setting is supplied to the platform.
        await using var platform = new PlatformServices(settings: new() { ["Zenvavel:Workflows:Enabled"] = "true" });
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        // Settings, when given, are parsed as JSON into the node; null leaves the node without
        // settings.
        static WorkflowNode Node(string id, string activity, string? settings = null) =>
            new() { Id = id, Activity = activity, Settings = settings is null ? null : JsonDocument.Parse(settings).RootElement };
        // Each step is its own request, as in the editor.
        async Task<T> Request<T>(Func<IServiceProvider, Task<T>> step)
        {
            await using var scope = platform.Scope(admin);
            return await step(scope.ServiceProvider);
        }

        var id = await Request(async services => (await services.GetRequiredService<WorkflowAdminService>().CreateAsync("identity.registration", "Approval", null)).Value);
        // The definition's row version is read fresh and sent base64 with the draft; publishing
        // then needs the row version the save returned, so these steps must run in this order.
        var rowVersion = await Request(async services => Convert.ToBase64String((await services.GetRequiredService<PlatformDbContext>().Set<WorkflowDefinition>().SingleAsync(definition => definition.Id == id)).RowVersion));
        // The graph runs start, then a wait whose reason is approval and whose input goes to
        // reply, then an end with outcome registered.
        var saved = await Request(services => services.GetRequiredService<WorkflowAdminService>().SaveDraftAsync(id, new WorkflowGraph
        {
            StartNodeId = "start",
            Nodes = [Node("start", "core.start"), Node("ask", "core.wait", """{"reason":"approval","resultVariable":"reply"}"""), Node("end", "core.end", """{"outcome":"registered"}""")],
            Edges = [new WorkflowEdge { From = "start", To = "ask" }, new WorkflowEdge { From = "ask", To = "end" }],
        }, rowVersion));
        Assert.True((await Request(services => services.GetRequiredService<WorkflowAdminService>().PublishAsync(id, saved.Value.RowVersion))).IsSuccess);

        // The runtime runs the published version on the program's own definition and run stores.
        await using var scope = platform.Scope(admin);
        var runtime = scope.ServiceProvider.GetRequiredService<IWorkflowRuntime>();
        // Starting by kind runs the published definition and halts at the wait, reporting the
        // reason it waits for.
        var started = await runtime.StartAsync(new WorkflowStartRequest { Kind = "identity.registration" });
        Assert.Equal((WorkflowInstanceStatus.Suspended, "approval"), (started.Value.Status, started.Value.WaitingFor));
        // Resuming with another reason fails and leaves the instance waiting, so the right reason
        // can still resume it next.
        Assert.True((await runtime.ResumeAsync(started.Value.InstanceId, "other", new JsonObject(), null)).IsFailure);
        var resumed = await runtime.ResumeAsync(started.Value.InstanceId, "approval", new JsonObject { ["v"] = "yes" }, null);
        Assert.Equal((WorkflowInstanceStatus.Finished, "registered"), (resumed.Value.Status, resumed.Value.Outcome));
        // The resume input is stored under the wait's result variable, so its v field reads back
        // as reply.v.
        Assert.Equal("yes", resumed.Value.Variables!.GetString("reply.v"));
        // A finished instance refuses any further resume, even with the reason it once waited for.
        Assert.True((await runtime.ResumeAsync(started.Value.InstanceId, "approval", new JsonObject(), null)).IsFailure);
    }

    [Fact]
    public async Task A_page_autosave_keeps_the_draft_only_for_the_version_the_editor_loaded_and_skips_an_unchanged_one()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        var pageId = (await scope.ServiceProvider.GetRequiredService<PageService>().CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>x</p>" }, PageSaveIntents.SaveDraft)).Value;
        var page = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<Page>().AsNoTracking().Include(item => item.Translations).SingleAsync(item => item.Id == pageId);
        // The autosave carries the translation id and the row version the editor loaded.
        var draft = new PageAutosaveInput { Id = pageId, TranslationId = page.Translations.Single().Id, Title = "About (draft)", Slug = "about", Body = "<p>draft</p>", RowVersion = Convert.ToBase64String(page.RowVersion) };

        var autosaves = scope.ServiceProvider.GetRequiredService<PageAutosaveService>();
        // The first save stores the draft, and the identical second one is reported unchanged.
        Assert.False((await autosaves.SaveAsync(draft)).Value.Unchanged);
        Assert.True((await autosaves.SaveAsync(draft)).Value.Unchanged);
        Assert.Equal("About (draft)", (await autosaves.GetAsync(pageId, draft.TranslationId))!.Title);
        // Swapping in a different eight-byte row version makes the draft stale, and the save is
        // refused with page.concurrency_conflict instead of overwriting.
        draft.RowVersion = Convert.ToBase64String(new byte[8]);
        Assert.Equal("page.concurrency_conflict", (await autosaves.SaveAsync(draft)).Error.Code);
    }

    [Fact]
    public async Task A_transfer_grant_shows_its_code_once_and_only_that_code_opens_a_receive_session_over_https()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");
        // The segment offered by the grant form is scraped from the page and reused for both the
        // grant and the hello call.
        var segment = Regex.Match(await browser.GetStringAsync("/admin/transfers"), "name=\"Segments\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(segment);
        // The response is only disposed here; the grant's effect is checked on the next page load.
        using (await browser.PostFormAsync("/admin/transfers/grants", new() { ["Name"] = "Move", ["ExpiresInMinutes"] = "30", ["MaxMegabytes"] = "10", ["Segments"] = segment }, "/admin/transfers"))
        {
        }

        // The code appears on the first load after the grant and is absent from the next, so it is
        // shown only once.
        var code = WebUtility.HtmlDecode(Regex.Match(await browser.GetStringAsync("/admin/transfers"), "<code dir=\"ltr\">([^<]+)</code>").Groups[1].Value);
        Assert.NotEmpty(code);
        Assert.DoesNotContain(code, await browser.GetStringAsync("/admin/transfers"));

        async Task<HttpStatusCode> HelloAsync(string offered, bool https = true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/site-transfer/hello")
            {
                Content = JsonContent.Create(new { code = offered, host = "old.example", version = "1.0.0", fileName = "site.zip", totalBytes = 1024, segments = new[] { segment } }),
            };
            // X-Forwarded-Proto marks the request as HTTPS; without it the hello is refused even
            // with the right code.
            if (https)
            {
                request.Headers.Add("X-Forwarded-Proto", "https");
            }

            using var answer = await platform.Client.SendAsync(request);
            return answer.StatusCode;
        }

        // Plain HTTP and a wrong code both answer 422; only the right code over HTTPS opens the
        // session.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await HelloAsync(code, https: false));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await HelloAsync(code + "x"));
        Assert.Equal(HttpStatusCode.OK, await HelloAsync(code));
    }

    [Fact]
    public async Task A_backup_of_the_media_files_runs_to_a_stored_package_that_downloads_and_an_empty_selection_is_refused()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("admin", "SuperAdmin");
        await using (var scope = platform.Scope())
        {
            // A file saved into the media store gives the backup something to pack.
            await scope.ServiceProvider.GetRequiredService<IFileStorage>().SaveAsync("media", "logo.txt", new MemoryStream("logo"u8.ToArray()));
        }

        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");
        // An empty form selects no segment and must be refused with 422.
        using (var empty = await browser.PostFormAsync("/admin/backups/create", [], "/admin/backups/create"))
        {
            Assert.Equal(HttpStatusCode.UnprocessableEntity, empty.StatusCode);
        }

        using var started = await browser.PostFormAsync("/admin/backups/create", new() { ["Segments"] = "media", ["Note"] = "job test" }, "/admin/backups/create");
        var answer = await started.Content.ReadAsStringAsync();
        Assert.True(started.IsSuccessStatusCode, answer);
        var id = JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty("id").GetGuid();
        // The backup runs as a queued job, which the test runs here with a 120-second limit before
        // checking the download.
        await platform.RunQueuedJobAsync(TimeSpan.FromSeconds(120));

        var status = await browser.GetStringAsync("/admin/backups/status");
        using var package = await browser.Client.GetAsync($"/admin/backups/{id}/download");
        // The status page text serves as the failure message if the package cannot be downloaded.
        Assert.True(package.StatusCode == HttpStatusCode.OK, status);
        using var zip = new System.IO.Compression.ZipArchive(await package.Content.ReadAsStreamAsync());
        // The package must hold logo.txt somewhere under payload/media/.
        Assert.Contains(zip.Entries, entry => entry.FullName.StartsWith("payload/media/", StringComparison.Ordinal) && entry.FullName.EndsWith("logo.txt", StringComparison.Ordinal));
    }
}

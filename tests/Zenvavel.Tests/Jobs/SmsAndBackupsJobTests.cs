/*
 * Runs the SMS and backup features end to end. The first test launches a local Python server from
 * the stubs folder and configures it in the admin as both an sms.ir gateway and an HTTP gateway.
 * It then tests, sends, polls delivery and reads credit. The backup tests register a folder
 * destination and a source that blocks until cancelled, then check a remote backup and a cancelled
 * scheduled run. FreePort and StartStandIn prepare the server, while SaveGatewayAsync and
 * AnswerAsync wrap the admin forms and their JSON answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;
using Zenvavel.Platform.Features.Backups.Services;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class SmsAndBackupsJobTests
{
    [Fact]
    public async Task An_sms_ir_gateway_set_up_in_the_admin_tests_sends_and_polls_delivery_against_the_stand_in()
    {
        var port = FreePort();
        using var standIn = StartStandIn(port, "--key", "k1", "--credit", "10", "--line", "3000505");
        await using var platform = new PlatformServices();
        await platform.SignInAsync("sms", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("sms");

        // SaveGatewayAsync adds the shared form fields and returns the new gateway's id, which the
        // test, send and credit calls below all address.
        var id = await SaveGatewayAsync(browser, "smsir", new()
        {
            ["apiKey"] = "k1", ["lineNumber"] = "3000505", ["baseUrl"] = $"http://127.0.0.1:{port}", ["timeoutSeconds"] = "10",
        });
        Assert.True(await AnswerAsync(browser, $"/admin/sms/providers/{id}/test", $"/admin/sms/providers/{id}") is { Success: true });
        // The list's test form answers only the envelope: it is marked for the admin layout's script, which posts it.
        var list = await browser.GetStringAsync("/admin/sms/providers");
        Assert.Contains("<script src=\"/_content/Platform/js/zenvavel-admin.js", list);
        Assert.Contains($"<form method=\"post\" data-ajax action=\"/admin/sms/providers/{id}/test\">", list);

        await using (var scope = platform.Scope())
        {
            var sent = await scope.ServiceProvider.GetRequiredService<ISmsService>().SendNowAsync(
                new SmsSendRequest { Recipients = ["09121234567"], Text = "hello", ProviderConfigId = id, BypassSuppression = true });
            Assert.True(sent.IsSuccess, sent.IsFailure ? sent.Error.Message : null);
            Assert.NotNull(sent.Value.ProviderMessageId);
            // The poll job is run directly with a null job context and no cancellation, so
            // delivery states are fetched without a scheduler.
            await scope.ServiceProvider.GetRequiredService<SmsDeliveryPollJob>().ExecuteAsync(null!, CancellationToken.None);
        }

        // A fresh scope reads the message from the database, so the states stored by the poll job
        // are seen rather than an instance the earlier scope tracked.
        await using (var scope = platform.Scope())
        {
            // SingleAsync also requires that the send stored exactly one message for its one
            // recipient.
            var message = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<SmsMessage>().SingleAsync();
            Assert.Equal((SmsMessageStatus.Delivered, SmsDeliveryState.Delivered), (message.Status, message.DeliveryState));
        }

        var credit = await AnswerAsync(browser, $"/admin/sms/providers/{id}/credit", $"/admin/sms/providers/{id}");
        // The server began with a credit of 10 and one message was sent, so the credit call
        // reports 9.
        Assert.Equal(9, credit.Data.GetProperty("credit").GetDecimal());

        // The HTTP gateway's test asks the gateway: here a call the stand-in refuses for its key.
        var http = await SaveGatewayAsync(browser, "http", new()
        {
            ["url"] = $"http://127.0.0.1:{port}/v1/credit", ["method"] = "GET", ["headers"] = "X-API-KEY: {apiKey}", ["apiKey"] = "wrong",
        });
        // The header template takes the saved apiKey "wrong", which the server does not accept for
        // its key. The test therefore answers failure with 401 in its message.
        var refused = await AnswerAsync(browser, $"/admin/sms/providers/{http}/test", $"/admin/sms/providers/{http}");
        Assert.False(refused.Success);
        Assert.Contains("401", refused.Message);
    }

    [Fact]
    public async Task A_backup_created_from_the_form_with_a_remote_target_chosen_reaches_that_target()
    {
        // The remote target writes into a fresh temporary folder, which is deleted at the end.
        var folder = Directory.CreateTempSubdirectory("zenvavel-remote-").FullName;
        // Registering FolderDestination as a storage provider registrar adds the "folder" provider
        // that the destination form below selects.
        await using var platform = new PlatformServices(services => services.AddSingleton<IBackupStorageProviderRegistrar>(new FolderDestination()));
        await platform.SignInAsync("keeper", "SuperAdmin");
        await using (var scope = platform.Scope())
        {
            // A file is stored in the media area first, so the media backup has content to write.
            await scope.ServiceProvider.GetRequiredService<IFileStorage>().SaveAsync("media", "photo.txt", new MemoryStream("bytes"u8.ToArray()));
        }

        using var browser = new Browser(platform);
        await browser.SignInAsync("keeper");

        using var saved = await browser.PostFormAsync("/admin/backups/destinations/save",
            new() { ["name"] = "Folder", ["provider"] = "folder", ["isEnabled"] = "true", ["path"] = folder },
            "/admin/backups/destinations/create?provider=folder");
        // The saved destination's id comes from the JSON answer and must then appear as an option
        // on the backup form.
        var target = JsonDocument.Parse(await saved.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetGuid();
        Assert.Contains($"<option value=\"{target}\">Folder</option>", await browser.GetStringAsync("/admin/backups/create"));

        using var started = await browser.PostFormAsync("/admin/backups/create", new()
        {
            ["Kind"] = "0", ["Segments"] = "media", ["Format"] = "0", ["Compression"] = "1", ["Destination"] = "1", ["RemoteTargetId"] = target.ToString(),
        });
        // The body is used as the failure message, so a refused form shows why.
        Assert.True(started.StatusCode == HttpStatusCode.OK, await started.Content.ReadAsStringAsync());

        // The backup itself runs as a queued job. It is run here, with up to 60 seconds allowed,
        // before the record is checked.
        await platform.RunQueuedJobAsync(TimeSpan.FromSeconds(60));

        await using (var scope = platform.Scope())
        {
            var record = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<BackupRecord>().SingleAsync();
            Assert.Equal((BackupRunStatus.Completed, target, BackupDestinationKind.RemoteTarget), (record.Status, record.RemoteTargetId, record.Destination));
            // The record's file name is the name FolderDestination.UploadAsync wrote under the
            // folder, so the file existing there shows the upload reached the target.
            Assert.True(File.Exists(Path.Combine(folder, record.FileName)));
        }

        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task A_scheduled_backup_cancelled_while_it_runs_leaves_no_run_in_progress()
    {
        var source = new SlowSource();
        await using var platform = new PlatformServices(services => services.AddSingleton<IBackupSourceProvider>(source));
        await using var scope = platform.Scope();
        var db = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
        // Segments "slow" matches SlowSource's descriptor id, so the scheduled run captures
        // through that source.
        var schedule = new BackupSchedule { Name = "nightly", Segments = "slow" };
        db.Add(schedule);
        await db.SaveChangesAsync();

        using var cancel = new CancellationTokenSource();
        // ActivatorUtilities builds the job from the scope's services, whether or not the job type
        // itself is registered.
        var job = ActivatorUtilities.CreateInstance<BackupScheduleJob>(scope.ServiceProvider);
        var run = job.ExecuteAsync(new BackupScheduleJobArgs(schedule.Id), null!, cancel.Token);
        // Waiting for Capturing makes the cancel land while the capture is running, not before the
        // run starts. The 30 second limit keeps a stuck run from hanging the test.
        await source.Capturing.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await cancel.CancelAsync();
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException, which the
        // cancelled Task.Delay in the capture raises.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // Once the cancelled run has ended, the shared run state must not report a run in
        // progress.
        Assert.False(scope.ServiceProvider.GetRequiredService<BackupRunState>().IsRunning);
    }

    private static async Task<Guid> SaveGatewayAsync(Browser browser, string provider, Dictionary<string, string> values)
    {
        // Writes the shared fields into the caller's dictionary, overwriting any same keys. The
        // provider name also serves as the gateway's name, and every gateway saved here gets
        // priority 1 and daily limit 0.
        values["name"] = provider;
        values["provider"] = provider;
        values["isEnabled"] = "true";
        values["priority"] = "1";
        values["dailyLimit"] = "0";
        using var saved = await browser.PostFormAsync("/admin/sms/providers/save", values, $"/admin/sms/providers/create?provider={provider}");
        // The answer is the JSON envelope whose data.id holds the new gateway's Guid. Parsing
        // throws if the save answered with anything else.
        return JsonDocument.Parse(await saved.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetGuid();
    }

    private static async Task<(bool Success, string Message, JsonElement Data)> AnswerAsync(Browser browser, string path, string formPage)
    {
        // The form is posted with no fields of its own.
        using var answer = await browser.PostFormAsync(path, [], formPage);
        var root = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        // The data member is optional in the envelope. When it is absent, Data is a default
        // JsonElement and reading properties from it throws, so only callers expecting data should
        // use it.
        return (root.GetProperty("success").GetBoolean(), root.GetProperty("message").GetString()!, root.TryGetProperty("data", out var data) ? data : default);
    }

    private static int FreePort()
    {
        // Port 0 asks the OS for any free loopback port. The listener is stopped straight away so
        // the server can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts stubs/sms-ir/server.py (python3) and waits until it listens; disposing ends it.</summary>
    private static StandIn StartStandIn(int port, params string[] arguments)
    {
        // Walks up from the test binaries' folder until it finds one containing stubs, so the
        // script is located whatever the depth of the build output.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        var start = new ProcessStartInfo("python3");
        // Arguments go through ArgumentList one at a time, so each is passed whole without manual
        // quoting: the script path, the port, then the caller's extra arguments.
        foreach (var argument in new[] { Path.Combine(root, "stubs", "sms-ir", "server.py"), port.ToString() }.Concat(arguments))
        {
            start.ArgumentList.Add(argument);
        }

        var handle = new StandIn(Process.Start(start)!);
        // Up to 100 connection attempts, 50 ms apart, wait about five seconds for the server to
        // listen. The first successful connection returns the handle.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return handle;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }

        // If the server never listens, the process is killed before throwing so it does not
        // outlive the test.
        handle.Dispose();
        throw new InvalidOperationException("The sms.ir stand-in did not start.");
    }

    private sealed class StandIn(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Kill ends the server process, and Dispose then releases the Process object.
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>A plugin's backup source whose capture takes until the run is cancelled.</summary>
    private sealed class SlowSource : IBackupSource, IBackupSourceProvider
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline inside
        /// TrySetResult, so the capture goes on to its delay straight away.
        /// </summary>
        public TaskCompletionSource Capturing { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public BackupSourceDescriptor Descriptor { get; } = new() { Id = "slow", Title = "Slow" };

        /// <summary>
        /// The source returns itself as its only source, so registering this one object as
        /// IBackupSourceProvider makes the "slow" source available.
        /// </summary>
        public IEnumerable<IBackupSource> GetSources() => [this];

        public Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken) => Task.FromResult(Result.Success());

        public Task<BackupSourceEstimate> EstimateAsync(IReadOnlyDictionary<string, string?> options, CancellationToken cancellationToken)
            => Task.FromResult(BackupSourceEstimate.Unknown);

        public Task<IReadOnlyList<BackupSelectableItem>> GetSelectableItemsAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<BackupSelectableItem>>([]);

        public async Task<Result> CaptureAsync(IBackupWriteContext context, CancellationToken cancellationToken)
        {
            // TrySetResult tells the test that capture has begun. The infinite delay then ends
            // only when the token is cancelled, throwing instead of reaching the success return.
            Capturing.TrySetResult();
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return Result.Success();
        }

        public Task<Result> RestoreAsync(IBackupReadContext context, CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }

    /// <summary>A plugin's backup destination: a folder on this machine.</summary>
    private sealed class FolderDestination : IBackupStorageProvider, IBackupStorageProviderRegistrar
    {
        /// <summary>
        /// The id "folder" is the provider value the destination form posts, and its single
        /// required field "path" matches the form's path field.
        /// </summary>
        public BackupStorageDescriptor Descriptor { get; } = new()
        {
            Id = "folder",
            Title = "Folder",
            Fields = [new BackupStorageField { Key = "path", Label = "Path", Required = true }],
        };

        public IEnumerable<IBackupStorageProvider> GetProviders() => [this];

        public Task<Result> TestAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
            => Task.FromResult(Result.Success());

        public async Task<Result<string>> UploadAsync(BackupStorageSettings settings, string fileName, Stream content, long length,
            IBackupProgress progress, CancellationToken cancellationToken)
        {
            // settings.Require("path") reads the folder saved with the destination. The file is
            // written there under the backup's file name, and its full path is returned as the
            // stored reference.
            var path = Path.Combine(settings.Require("path"), fileName);
            await using (var target = File.Create(path))
            {
                await content.CopyToAsync(target, cancellationToken);
            }

            return Result.Success(path);
        }

        /// <summary>
        /// Reading, listing and deleting are not supported by this destination and throw
        /// NotSupportedException.
        /// </summary>
        public Task<Result<Stream>> OpenReadAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<Result<IReadOnlyList<StoredBackupFile>>> ListAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<Result> DeleteAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }
}

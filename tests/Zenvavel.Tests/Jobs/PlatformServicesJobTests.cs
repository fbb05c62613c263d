/*
 * Tests platform services resolved from a PlatformServices instance: the recurring-job installer,
 * the geography seeder, developer tokens, the guide library, templated email, SMS sending and
 * content revisions. JobStore is a DispatchProxy that stands in for IJobService and IJobMonitor.
 * It records each call with its arguments and serves recurring jobs from its Stored list, and one
 * instance can read another's list through Use. Tests that register it as the IJobService
 * singleton then inspect Calls to see what was enqueued or scheduled. ReceiveOneMailAsync plays a
 * minimal SMTP server on a loopback port so the email job's delivery can be read back.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Jobs.Hangfire;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Developer.Services;
using Zenvavel.Platform.Features.Geo.Domain;
using Zenvavel.Platform.Features.Geo.Services;
using Zenvavel.Platform.Features.Notifications;
using Zenvavel.Platform.Features.Notifications.Domain;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Tests.Jobs;

/// <summary>Jobs 27, 28, 30, 34, 35, 36 and 39 through the services the program composes.</summary>
public sealed class PlatformServicesJobTests
{
    [Fact]
    public async Task Every_declared_recurring_job_registers_under_its_prefix_and_stale_declared_ones_are_pruned()
    {
        await using var platform = new PlatformServices();
        // These are all the recurring-job providers the composed program registers; their declared
        // jobs are what the installer must register.
        var providers = platform.Services.GetServices<IRecurringJobProvider>().ToList();
        var declared = providers.SelectMany(provider => provider.GetRecurringJobs()).ToList();
        // DispatchProxy.Create returns an IJobService whose calls go to a new JobStore, and the
        // cast back exposes its Calls and Stored lists.
        var jobs = DispatchProxy.Create<IJobService, JobStore>();
        var store = (JobStore)(object)jobs;
        // Two jobs are already stored: one under the declared: prefix that no provider declares
        // any more, and one added by hand without the prefix.
        store.Stored.AddRange([new RecurringJobInfo { Id = "declared:gone" }, new RecurringJobInfo { Id = "by-hand" }]);

        var monitor = DispatchProxy.Create<IJobMonitor, JobStore>();
        ((JobStore)(object)monitor).Use(store);

        await new RecurringJobInstaller(providers, jobs, monitor, NullLogger<RecurringJobInstaller>.Instance).StartAsync(CancellationToken.None);

        Assert.Contains(declared, definition => definition.JobType == typeof(Zenvavel.Framework.Infrastructure.Storage.ChunkedUploadPurgeJob));
        var added = store.Calls.Where(call => call.Name == nameof(IJobService.AddOrUpdateRecurring)).ToList();
        // Each declared id must be added exactly once under the declared: prefix; both sides are
        // sorted so registration order does not matter.
        Assert.Equal(declared.Select(definition => "declared:" + definition.Id).Order(), added.Select(call => (string)call.Args[0]!).Order());
        // The second argument of each AddOrUpdateRecurring call is checked as a cron expression.
        Assert.All(added, call => Assert.True(CronExpressions.LooksValid((string)call.Args[1]!)));
        // Only the stale prefixed job is removed; 'by-hand' lacks the prefix and is left alone.
        Assert.Equal(["declared:gone"], store.Calls.Where(call => call.Name == nameof(IJobService.RemoveRecurringIfExists)).Select(call => (string)call.Args[0]!));
    }

    [Fact]
    public async Task The_geography_seed_links_cities_to_provinces_and_a_rerun_adds_nothing()
    {
        await using var platform = new PlatformServices();
        // Scope() with no user gives an anonymous request scope.
        await using var scope = platform.Scope();
        var seeder = scope.ServiceProvider.GetRequiredService<GeographicRegionSeeder>();
        var regions = scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<GeographicRegion>();

        // The first run's row count is the baseline that the second run must not change.
        await seeder.SeedAsync();
        var count = await regions.CountAsync();
        var province = await regions.FirstAsync(region => region.Type == Framework.Core.Geography.GeographicRegionType.Province);
        // Cities are looked up for the first province found, which shows the seed linked cities to
        // it.
        var cities = await scope.ServiceProvider.GetRequiredService<Framework.Core.Geography.IGeographyService>().GetCitiesAsync(province.Id);

        Assert.NotEmpty(cities);
        await seeder.SeedAsync();
        Assert.Equal(count, await regions.CountAsync());
    }

    [Fact]
    public async Task A_developer_token_authenticates_until_revoked_or_expired_and_only_its_hash_is_kept()
    {
        // FakeTimeProvider starts at real now and moves only when Advance is called; it is
        // registered as the TimeProvider, and the expiry check below depends on it.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var platform = new PlatformServices(services => services.AddSingleton<TimeProvider>(time));
        await using var scope = platform.Scope();
        var tokens = scope.ServiceProvider.GetRequiredService<DeveloperTokenService>();

        // A whitespace-only name is refused with this error code.
        Assert.Equal("developer.token_name", (await tokens.IssueAsync(" ", null, default)).Error.Code);
        var lasting = (await tokens.IssueAsync("ci", null, default)).Value;
        var brief = (await tokens.IssueAsync("brief", TimeSpan.FromHours(1), default)).Value;

        // The first successful authentication reports a UseCount of 1.
        Assert.Equal(1, (await tokens.AuthenticateAsync(lasting.Secret, "127.0.0.1", default))?.UseCount);
        // Dropping the first five characters leaves a different secret, which must not
        // authenticate.
        Assert.Null(await tokens.AuthenticateAsync(lasting.Secret[5..], null, default));
        // Two hours later the one-hour token has expired, while the token with no lifetime stops
        // working only when it is revoked below.
        time.Advance(TimeSpan.FromHours(2));
        Assert.Null(await tokens.AuthenticateAsync(brief.Secret, null, default));
        Assert.True((await tokens.RevokeAsync(lasting.Id, default)).IsSuccess);
        Assert.Null(await tokens.AuthenticateAsync(lasting.Secret, null, default));
    }

    [Fact]
    public async Task Guides_are_refused_while_the_site_is_unregistered_and_undeclared_topics_never_ask()
    {
        // The update service address is a setting; loopback port 1 answers nothing.
        await using var platform = new PlatformServices(services => services.Configure<UpdateOptions>(options => options.ServiceUrl = "http://127.0.0.1:1/"));
        await using var scope = platform.Scope();
        var guides = scope.ServiceProvider.GetRequiredService<IGuideLibrary>();

        // While the site is unregistered, a declared topic is refused with guide.not_registered
        // and reported unavailable.
        Assert.Equal("guide.not_registered", (await guides.GetAsync(GuideAudience.Admin, "admin.dashboard")).Error.Code);
        Assert.False(await guides.IsAvailableAsync(GuideAudience.Admin, "admin.dashboard"));
        // A topic that is not declared gets guide.undeclared instead.
        Assert.Equal("guide.undeclared", (await guides.GetAsync(GuideAudience.Admin, "admin.nothing.here")).Error.Code);
    }

    [Fact]
    public async Task A_templated_email_is_queued_rendered_and_its_send_job_delivers_it_over_smtp_or_throws_to_retry()
    {
        // The proxy is registered as the IJobService singleton, so the notification service's
        // enqueue lands in its Calls.
        var jobs = DispatchProxy.Create<IJobService, JobStore>();
        await using var platform = new PlatformServices(services => services.AddSingleton(jobs));
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the email
        // settings.
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        // The server starts before any send so the listener is already accepting when the job
        // connects.
        var received = ReceiveOneMailAsync(smtp);
        await using var scope = platform.Scope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<PlatformDbContext>();
        // The template is stored for the configured default culture.
        db.Add(new NotificationTemplate { Key = "welcome", Culture = services.GetRequiredService<IOptions<ZenvavelOptions>>().Value.DefaultCulture, Subject = "Hi {{name}}", Body = "<p>{{name}}</p>" });
        await db.SaveChangesAsync();
        var port = ((IPEndPoint)smtp.LocalEndpoint).Port;
        // UseSsl is off because the loopback server speaks plain SMTP.
        Assert.True((await services.GetRequiredService<ISettingsService>().SaveAsync(new EmailSettings { Host = "127.0.0.1", Port = port, UseSsl = false, FromAddress = "site@example.test" })).IsSuccess);

        var notifications = services.GetRequiredService<INotificationService>();
        // An unknown template key fails with this code, and the single Enqueue asserted below
        // shows it queued nothing.
        Assert.Equal("notification.template_missing", (await notifications.SendEmailAsync("nothing", "a@example.test")).Error.Code);
        Assert.True((await notifications.SendEmailAsync("welcome", "a@example.test", new Dictionary<string, string> { ["name"] = "a&b" })).IsSuccess);
        // Exactly one Enqueue is recorded, and its first argument is the rendered
        // SendEmailJobArgs.
        var args = (SendEmailJobArgs)Assert.Single(((JobStore)(object)jobs).Calls, call => call.Name == nameof(IJobService.Enqueue)).Args[0]!;
        // The value a&b is inserted as is into the subject but HTML-encoded in the body.
        Assert.Equal(("Hi a&b", "<p>a&amp;b</p>"), (args.Subject, args.HtmlBody));

        // The job is built from the scope's services and run by hand, with null passed as its
        // second argument.
        var job = ActivatorUtilities.CreateInstance<SendEmailJob>(services);
        await job.ExecuteAsync(args, null!, CancellationToken.None);
        // The twenty-second limit keeps the test from hanging if the job never reaches the server.
        var mail = await received.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("RCPT TO:<a@example.test>", mail);
        Assert.Contains("Subject: Hi a&b", mail);
        // With the listener stopped, the same send cannot connect, and the job must throw
        // InvalidOperationException.
        smtp.Stop();
        await Assert.ThrowsAsync<InvalidOperationException>(() => job.ExecuteAsync(args, null!, CancellationToken.None));
    }

    [Fact]
    public async Task Sms_to_an_opted_out_number_is_held_back_and_the_rest_are_stored_and_queued()
    {
        var jobs = DispatchProxy.Create<IJobService, JobStore>();
        await using var platform = new PlatformServices(services => services.AddSingleton(jobs));
        await using var scope = platform.Scope();
        var services = scope.ServiceProvider;
        // The blocklist gets the local form, and the send below gives the same number as
        // +989121234567, which is still held back.
        Assert.True((await services.GetRequiredService<SmsBlocklistService>().AddAsync(["09121234567"], SmsBlockReason.OptedOut, "test", null, default)).IsSuccess);

        // There are three recipients: the blocked number in international form, an allowed local
        // number, and '12', which is also rejected.
        var receipt = (await services.GetRequiredService<ISmsService>().SendAsync(new SmsSendRequest { Recipients = ["+989121234567", "09351234567", "12"], Text = "salam" })).Value;

        // The accepted number comes back normalised: 09351234567 becomes +989351234567.
        Assert.Equal(["+989351234567"], receipt.Accepted);
        Assert.Equal(2, receipt.Rejected.Count);
        Assert.Contains(receipt.Rejected, rejected => rejected is { Recipient: "+989121234567", Reason: "opted_out" });
        // One job is queued for the accepted message, either right away or for a later time.
        Assert.Single(((JobStore)(object)jobs).Calls, call => call.Name is nameof(IJobService.Enqueue) or nameof(IJobService.ScheduleAt));
        // The stored SMS rows' ids equal the receipt's message ids, one row per accepted message.
        Assert.Equal(receipt.MessageIds, await services.GetRequiredService<PlatformDbContext>().Set<SmsMessage>().Select(message => message.Id).ToListAsync());
    }

    [Fact]
    public async Task Revision_capture_skips_an_unchanged_snapshot_and_retention_keeps_pins_within_the_quota()
    {
        await using var platform = new PlatformServices();
        await using var scope = platform.Scope();
        var revisions = scope.ServiceProvider.GetRequiredService<IContentRevisionStore>();
        var id = Guid.NewGuid();
        // Every capture targets the same page id and keeps the last two revisions; a pinned id is
        // passed as a one-element list.
        RevisionCaptureRequest Capture(int version, Guid? pinned = null) => new()
        {
            EntityType = "page", EntityId = id, SnapshotJson = $"{{\"v\":{version}}}", Reason = "save", KeepLast = 2,
            PinnedRevisionIds = pinned is { } pin ? [pin] : null,
        };

        var first = await revisions.CaptureAsync(Capture(1));
        // Capturing the identical snapshot again is not persisted.
        Assert.False((await revisions.CaptureAsync(Capture(1))).Persisted);
        // Revisions 2 and 3 both pin revision 1.
        var second = await revisions.CaptureAsync(Capture(2, first.RevisionId));
        var third = await revisions.CaptureAsync(Capture(3, first.RevisionId));

        Assert.Equal(3, third.RevisionNumber);
        // Three revisions exist with KeepLast 2 and revision 1 pinned, so the count is 2: the
        // pinned revision 1 survives and the unpinned revision 2 is pruned.
        Assert.Equal(2, await revisions.CountAsync("page", id));
        Assert.NotNull(await revisions.GetSnapshotJsonAsync(first.RevisionId));
        Assert.Null(await revisions.GetSnapshotJsonAsync(second.RevisionId));
    }

    /// <summary>A one-message SMTP server on loopback: answers every command and returns what it was sent.</summary>
    private static async Task<string> ReceiveOneMailAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client is not left
        // waiting.
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var log = new StringBuilder();
        var inData = false;
        // The 220 greeting goes first, since an SMTP client waits for it before sending.
        await writer.WriteLineAsync("220 test");
        // The loop ends at QUIT, or when the client closes the stream and ReadLineAsync returns
        // null.
        while (await reader.ReadLineAsync() is { } line)
        {
            log.AppendLine(line);
            // Inside DATA, lines are message content and are logged without replies until a lone
            // dot ends the message with 250.
            if (inData)
            {
                if (line == ".") { inData = false; await writer.WriteLineAsync("250 ok"); }
                continue;
            }

            var verb = line.Split(' ')[0].ToUpperInvariant();
            inData = verb == "DATA";
            await writer.WriteLineAsync(verb switch { "DATA" => "354 go", "QUIT" => "221 bye", _ => "250 ok" });
            if (verb == "QUIT") break;
        }

        return log.ToString();
    }

    /// <summary>A durable job store that records what it is asked to do (stands in for Hangfire's).</summary>
    public class JobStore : DispatchProxy
    {
        /// <summary>
        /// This is set through Use so that a monitor proxy reads another store's Stored list.
        /// </summary>
        private JobStore? _shared;

        public List<(string Name, object?[] Args)> Calls { get; } = [];

        public List<RecurringJobInfo> Stored { get; } = [];

        public void Use(JobStore shared) => _shared = shared;

        /// <summary>
        /// IsDurable is always true, GetRecurringJobs returns the shared store's list when one is
        /// set, and every other call is recorded.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_IsDurable" => true,
            nameof(IJobMonitor.GetRecurringJobs) => (_shared ?? this).Stored,
            _ => Record(targetMethod, args ?? []),
        };

        private object? Record(MethodInfo method, object?[] args)
        {
            Calls.Add((method.Name, args));
            // Value-type returns get a default instance because the proxy cannot return null for
            // them; void and reference types get null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}

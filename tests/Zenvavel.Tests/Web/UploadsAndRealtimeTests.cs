using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Realtime;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Framework.Web;
using Zenvavel.Framework.Web.Realtime;

namespace Zenvavel.Tests.Web;

/// <summary>Chunked uploads and the realtime hub through the services AddZenvavel registers (no database).</summary>
public sealed class UploadsAndRealtimeTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own folder, which DisposeAsync
    /// deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zenvavel-up-").FullName;
    private WebApplication _app = null!;

    public Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = _root,
            EnvironmentName = Environments.Production,
            ApplicationName = typeof(ZenvavelWebExtensions).Assembly.GetName().Name,
        });
        // Pointing storage at the same temporary folder puts upload sessions under _root/_uploads,
        // where the purge test finds session.json.
        builder.Configuration["Zenvavel:Storage:RootPath"] = _root;
        builder.Services.AddSingleton<IRealtimeChannelAuthorizer>(new Authorizer("orders", grant: true));
        builder.Services.AddSingleton<IRealtimeChannelAuthorizer>(new Authorizer("audit", grant: false));
        // "twice" is registered twice, both granting, so the hub test can check that a prefix with
        // more than one authorizer is refused.
        builder.Services.AddSingleton<IRealtimeChannelAuthorizer>(new Authorizer("twice", grant: true));
        builder.Services.AddSingleton<IRealtimeChannelAuthorizer>(new Authorizer("twice", grant: true));
        builder.AddZenvavel();
        _app = builder.Build();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_chunked_upload_resumes_only_at_its_offset_for_its_owner_and_completes_into_the_file_store()
    {
        using var scope = _app.Services.CreateScope();
        var uploads = scope.ServiceProvider.GetRequiredService<IChunkedUploadStore>();
        var request = new ChunkedUploadRequest { Container = " Docs ", FileName = "a.txt", ContentType = "text/plain", TotalSizeBytes = 5, OwnerKey = "u1", AllowedContentTypes = ["text/plain"] };
        // BeginAsync returns a result wrapper; the session id it carries is passed, together with
        // the owner key, to every later call.
        var id = (await uploads.BeginAsync(request)).Value.Id;

        // A different owner key is refused even at the correct offset 0, before any bytes are
        // accepted.
        Assert.Equal("upload.forbidden", (await uploads.AppendAsync(id, "u2", 0, Bytes("hel"))).Error.Code);
        Assert.Equal(3, (await uploads.AppendAsync(id, "u1", 0, Bytes("hel"))).Value.ReceivedBytes);
        // After 3 bytes the only accepted offset is 3, so resending the first chunk at 0 is
        // rejected instead of duplicating data.
        Assert.Equal("upload.offset_mismatch", (await uploads.AppendAsync(id, "u1", 0, Bytes("lo"))).Error.Code);
        // Completion is refused while 3 of the declared 5 bytes have arrived.
        Assert.Equal("upload.incomplete", (await uploads.CompleteAsync(id, "u1")).Error.Code);
        // A chunk that would pass the declared total is refused and leaves nothing behind.
        Assert.Equal("upload.too_large", (await uploads.AppendAsync(id, "u1", 3, Bytes("lo!"))).Error.Code);
        // Offset 3 plus 2 bytes reaches exactly 5, which marks the session complete; the refused
        // 3-byte chunk before it left the count at 3.
        Assert.True((await uploads.AppendAsync(id, "u1", 3, Bytes("lo"))).Value.IsComplete);

        var stored = await uploads.CompleteAsync(id, "u1");
        // On failure the error code becomes the assertion message, so a failed test reports why
        // completion failed.
        Assert.True(stored.IsSuccess, stored.IsFailure ? stored.Error.Code : null);
        // Completion hands back a provider id and key, which are enough to read the stored content
        // through IFileStore.
        var read = await scope.ServiceProvider.GetRequiredService<IFileStore>().OpenReadAsync(stored.Value.ProviderId, stored.Value.Key);
        await using (var content = read.Value)
        {
            Assert.Equal("hello", await new StreamReader(content).ReadToEndAsync());
        }
        // Once completed the session is gone, so a lookup by the same owner finds nothing.
        Assert.Equal("upload.not_found", (await uploads.GetAsync(id, "u1")).Error.Code);
        // The record copy keeps every field but asks for 3 GiB, and BeginAsync refuses that size
        // up front.
        Assert.True((await uploads.BeginAsync(request with { TotalSizeBytes = 3L * 1024 * 1024 * 1024 })).IsFailure);
    }

    [Fact]
    public async Task A_purge_while_an_append_rewrites_the_session_keeps_the_upload()
    {
        using var scope = _app.Services.CreateScope();
        var uploads = scope.ServiceProvider.GetRequiredService<IChunkedUploadStore>();
        var request = new ChunkedUploadRequest { Container = "docs", FileName = "a.txt", ContentType = "text/plain", TotalSizeBytes = 5, OwnerKey = "u1", AllowedContentTypes = ["text/plain"] };
        var id = (await uploads.BeginAsync(request)).Value.Id;
        await uploads.AppendAsync(id, "u1", 0, Bytes("hel"));

        // An append holds session.json open on its own while it writes the renewed expiry.
        var meta = Directory.GetFiles(Path.Combine(_root, "_uploads"), "session.json", SearchOption.AllDirectories).Single();
        // FileShare.None holds the session file exclusively, as an append does mid-write; the
        // purge must treat a locked session as in use and remove nothing.
        await using (new FileStream(meta, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            Assert.Equal(0, await uploads.PurgeExpiredAsync());
        }

        // The session survived the purge with its 3 received bytes intact.
        Assert.Equal(3, (await uploads.GetAsync(id, "u1")).Value.ReceivedBytes);
    }

    [Fact]
    public async Task The_hub_joins_a_channel_only_for_a_signed_in_user_its_single_realm_owner_grants()
    {
        using var scope = _app.Services.CreateScope();
        var groups = new Groups();
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "u1")], "test"));
        var context = new CallerContext(user);
        // ActivatorUtilities fills the hub's constructor from the scope; Context and Groups are
        // set by hand because no real connection exists.
        using var hub = ActivatorUtilities.CreateInstance<ZenvavelHub>(scope.ServiceProvider);
        hub.Context = context;
        hub.Groups = groups;

        Assert.True(await hub.Subscribe("orders.42"));
        Assert.False(await hub.Subscribe("audit.1"));
        // Both "twice" authorizers grant, yet the channel is refused because its prefix has more
        // than one owner.
        Assert.False(await hub.Subscribe("twice.1"));
        Assert.False(await hub.Subscribe("nobody.1"));
        // A bare prefix with no channel part after the dot is refused even though "orders" grants.
        Assert.False(await hub.Subscribe("orders"));
        // Only the one granted channel reached the group manager.
        Assert.Equal(["orders.42"], groups.Joined);

        // An identity built without an authentication type is not signed in, so even the granting
        // "orders" prefix is refused.
        hub.Context = new CallerContext(new ClaimsPrincipal(new ClaimsIdentity()));
        Assert.False(await hub.Subscribe("orders.43"));
        // A connection refused too often is dropped.
        for (var i = 0; i < 20; i++) await hub.Subscribe("nobody.1");
        Assert.True(((CallerContext)hub.Context).Aborted);
    }

    private static MemoryStream Bytes(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Answers every request under its prefix with the fixed grant value, ignoring the caller.
    /// </summary>
    private sealed class Authorizer(string prefix, bool grant) : IRealtimeChannelAuthorizer
    {
        public string Prefix => prefix;

        public Task<bool> AuthorizeAsync(HubCallerContext context, string channel) => Task.FromResult(grant);
    }

    /// <summary>
    /// Minimal caller context: Abort only records the call, so the test can see that the hub
    /// dropped the connection.
    /// </summary>
    private sealed class CallerContext(ClaimsPrincipal user) : HubCallerContext
    {
        public bool Aborted { get; private set; }

        public override string ConnectionId => "c1";

        public override string? UserIdentifier => user.Identity?.Name;

        public override ClaimsPrincipal? User => user;

        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();

        public override IFeatureCollection Features { get; } = new FeatureCollection();

        public override CancellationToken ConnectionAborted => CancellationToken.None;

        public override void Abort() => Aborted = true;
    }

    /// <summary>
    /// Records joined group names in order instead of routing messages, so the test can compare the
    /// exact list.
    /// </summary>
    private sealed class Groups : IGroupManager
    {
        public List<string> Joined { get; } = [];

        public Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            Joined.Add(groupName);
            return Task.CompletedTask;
        }

        public Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            Joined.Remove(groupName);
            return Task.CompletedTask;
        }
    }
}

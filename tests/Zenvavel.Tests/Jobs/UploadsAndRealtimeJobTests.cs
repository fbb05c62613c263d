/*
 * Two end-to-end tests of features that a small test plugin declares. The first uploads a file in
 * chunks into a container that is both an upload container and a public file container, then reads
 * it back under /files and checks ETag revalidation. The second subscribes over SignalR: a guest
 * joins an anonymous realm, and a signed-in user joins a channel that the plugin's authorizer
 * grants. Services go in through the PlatformServices callback. SubscribeAsync routes each
 * long-polling hub connection through a browser's HttpClient by way of Through, so the hub sees
 * that browser's cookies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Realtime;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Tests.Jobs;

public sealed class UploadsAndRealtimeJobTests
{
    [Fact]
    public async Task A_file_uploaded_in_chunks_into_a_public_container_is_served_from_files()
    {
        await using var platform = new PlatformServices(services =>
        {
            services.AddSingleton<IChunkedUploadPolicyProvider, Plugin>();
            services.AddSingleton<IPublicFileContainerProvider, Plugin>();
        });
        await platform.SignInAsync("uploader", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("uploader");
        // The token is added as a default header, so every later upload call carries it.
        browser.Client.DefaultRequestHeaders.Add("RequestVerificationToken", await browser.TokenAsync("/admin/backups/create"));

        // totalSizeBytes is 11, the length of "hello " (6 bytes) plus "world" (5 bytes).
        using var begun = await browser.Client.PostAsJsonAsync("/upload/session", new { container = "gallery", fileName = "note.txt", contentType = "text/plain", totalSizeBytes = 11 });
        var session = (await Json(begun)).GetProperty("sessionId").GetGuid();
        (await browser.Client.PutAsync($"/upload/{session}?offset=0", new StringContent("hello "))).EnsureSuccessStatusCode();
        (await browser.Client.PutAsync($"/upload/{session}?offset=6", new StringContent("world"))).EnsureSuccessStatusCode();
        // Each chunk's offset is the byte count before it, 0 and then 6. Completing the session
        // returns the stored file's providerId and sha256.
        using var completed = await browser.Client.PostAsync($"/upload/{session}/complete", null);
        var stored = await Json(completed);

        // The public address is made of the container, providerId, content hash and the original
        // file name.
        var address = $"/files/gallery/{stored.GetProperty("providerId").GetString()}/{stored.GetProperty("sha256").GetString()}/note.txt";
        using var file = await platform.Client.GetAsync(address);
        Assert.Equal("hello world", await file.Content.ReadAsStringAsync());
        using var again = new HttpRequestMessage(HttpMethod.Get, address);
        // Sending the first response's ETag back as If-None-Match must yield 304 Not Modified.
        again.Headers.IfNoneMatch.Add(file.Headers.ETag!);
        Assert.Equal(HttpStatusCode.NotModified, (await platform.Client.SendAsync(again)).StatusCode);
    }

    [Fact]
    public async Task A_guest_joins_an_anonymous_realm_a_signed_in_user_an_authorized_one_and_both_receive_what_is_published()
    {
        await using var platform = new PlatformServices(services =>
        {
            // The news realm allows anonymous subscribers, so the guest browser, which never signs
            // in, may subscribe to news.front.
            services.AddSingleton(new RealtimeRealmDescriptor("news", AllowAnonymous: true));
            // The plugin's Prefix ties orders.* channels to its AuthorizeAsync check.
            services.AddSingleton<IRealtimeChannelAuthorizer, Plugin>();
        });
        await platform.SignInAsync("reader", "SuperAdmin");
        using var member = new Browser(platform);
        await member.SignInAsync("reader");
        using var guest = new Browser(platform);

        var news = await SubscribeAsync(platform, guest, "news.front");
        // orders.reader passes the plugin's check only when the connection's identity name is
        // reader.
        var orders = await SubscribeAsync(platform, member, "orders.reader");
        var publisher = platform.Services.GetRequiredService<IRealtimePublisher>();
        await publisher.PublishAsync("news.front", "posted", new { title = "first" });
        await publisher.PublishAsync("orders.reader", "shipped", new { number = 42 });

        // Each wait is bounded to 20 seconds, so a lost message fails the test instead of hanging
        // it. The envelope carries event and data properties.
        Assert.Equal("posted", (await news.Received.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetProperty("event").GetString());
        Assert.Equal(42, (await orders.Received.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetProperty("data").GetProperty("number").GetInt32());
        await news.Connection.DisposeAsync();
        await orders.Connection.DisposeAsync();
    }

    private static async Task<(HubConnection Connection, TaskCompletionSource<JsonElement> Received)> SubscribeAsync(
        PlatformServices platform, Browser browser, string channel)
    {
        // Long polling makes every hub call a plain HTTP request, which the handler factory can
        // send through the browser's client.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(platform.Client.BaseAddress!, "/realtime"), HttpTransportType.LongPolling,
                options => options.HttpMessageHandlerFactory = _ => new Through(browser.Client))
            .Build();
        // RunContinuationsAsynchronously keeps the awaiting test code off the hub's receive
        // callback.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first envelope; later ones are ignored.
        connection.On<JsonElement>("zenvavel.event", envelope => received.TrySetResult(envelope));
        await connection.StartAsync();
        // Subscribe answers false for a refused channel, which fails the test here.
        Assert.True(await connection.InvokeAsync<bool>("Subscribe", channel));
        return (connection, received);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // The response body becomes the assertion message, so a failed call shows what the server
        // said.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>The hub's requests go through the browser, with its cookies.</summary>
    private sealed class Through(HttpClient client) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // HttpClient will not send a request message that has already been sent. A fresh
            // message with the same method, address, content and headers therefore goes to the
            // browser's client, which adds its cookies.
            var copy = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            foreach (var header in request.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return client.SendAsync(copy, cancellationToken);
        }
    }

    /// <summary>What a small plugin declares: an upload container that is also a public file container, and the orders realm.</summary>
    private sealed class Plugin : IChunkedUploadPolicyProvider, IPublicFileContainerProvider, IRealtimeChannelAuthorizer
    {
        /// <summary>
        /// gallery accepts only text/plain, the content type that the upload declares.
        /// </summary>
        public IEnumerable<ChunkedUploadPolicy> GetPolicies() => [new ChunkedUploadPolicy { Container = "gallery", AllowedContentTypes = ["text/plain"] }];

        public IEnumerable<PublicFileContainer> GetContainers() => [new PublicFileContainer("gallery")];

        public string Prefix => "orders";

        /// <summary>A user may follow only the channel named after them.</summary>
        public Task<bool> AuthorizeAsync(HubCallerContext context, string channel)
            => Task.FromResult(channel == "orders." + context.User?.Identity?.Name);
    }
}

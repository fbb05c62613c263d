using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Infrastructure.Logging;

namespace Zenvavel.Framework.Web.Logging;

/// <summary>
/// The single background task that moves <see cref="SystemLogQueue"/> into <see cref="ISystemLogWriter"/>.
/// </summary>
/// <remarks>
/// <para><strong>Why it drains in batches.</strong> Every write is a scope plus a store call, and storage is the
/// slowest part of this pipeline. Writing in batches amortizes the scope and the store round trip across the whole
/// batch. The queue stays <em>bounded</em> either way.</para>
/// <para><strong>Why there is a delay between drains.</strong> A log storm would otherwise run the writer flat out.
/// The flush interval caps the writer's own throughput, so a storm turns into deferred-but-still-stored records
/// (or drop-oldest overflow in the queue) instead of a busy loop.</para>
/// <para><strong>Why every write suppresses.</strong> If a log write fails, that failure must not be forwarded back
/// into this queue, so each store call runs inside <see cref="SystemLogSuppression"/> and its failures are
/// swallowed.</para>
/// <para>On shutdown, one last batch still queued is written, bounded by a five-second timeout.</para>
/// </remarks>
internal sealed class SystemLogWriterService : BackgroundService
{
    private readonly SystemLogQueue _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IServiceProviderIsService _serviceProbe;
    private readonly SystemLogOptions _options;

    public SystemLogWriterService(
        SystemLogQueue queue,
        IServiceScopeFactory scopeFactory,
        IServiceProviderIsService serviceProbe,
        IOptions<SystemLogOptions> options)
    {
        _queue = queue;
        _scopeFactory = scopeFactory;
        _serviceProbe = serviceProbe;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Probed once: without a registered writer the loop still drains, so the queue keeps
        // emptying and records are discarded rather than piling up.
        var hasWriter = _serviceProbe.IsService(typeof(ISystemLogWriter));
        // Clamped ranges: batch 10 to 5000 entries, interval 100 to 30000 ms; a configured 0 ms
        // becomes 100 ms.
        var batchSize = Math.Clamp(_options.BatchSize, 10, 5000);
        var flushDelay = TimeSpan.FromMilliseconds(Math.Clamp(_options.FlushIntervalMilliseconds, 100, 30000));

        try
        {
            while (await _queue.Reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
            {
                // Rate-limit *before* reading, so a storm builds the channel's bounded backpressure (drop-oldest)
                // instead of this loop spinning flat-out on the queue. See the class remarks for the full reasoning.
                await Task.Delay(flushDelay, stoppingToken).ConfigureAwait(false);

                // May be empty if another wake raced the read; an empty batch costs no scope.
                var batch = Drain(batchSize);
                if (batch.Count == 0 || hasWriter == false)
                {
                    continue;
                }

                await WriteAsync(batch, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown reached here. Whatever is still queued is flushed best-effort below, so shutdown does
            // not silently drop the tail of the log.
        }

        // Without a writer there is nowhere to flush to, so the tail is simply left in the queue.
        if (hasWriter == false)
        {
            return;
        }

        // Only one batch is flushed at shutdown; entries beyond batchSize are left unwritten.
        var remaining = Drain(batchSize);
        if (remaining.Count == 0)
        {
            return;
        }

        // Bounded on its own clock: shutdown must not hang on a slow store any more than the happy path should.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Runs on a fresh token because stoppingToken is already cancelled here and would abort
        // the write immediately.
        await WriteAsync(remaining, timeout.Token).ConfigureAwait(false);
    }

    private List<SystemLog> Drain(int batchSize)
    {
        // Initial capacity is capped at 256 so a large batch size does not preallocate a big list
        // for a trickle of entries.
        var batch = new List<SystemLog>(Math.Min(batchSize, 256));

        while (batch.Count < batchSize && _queue.Reader.TryRead(out var entry))
        {
            batch.Add(entry);
        }

        return batch;
    }

    private async Task WriteAsync(IReadOnlyList<SystemLog> batch, CancellationToken cancellationToken)
    {
        // Taken before the scope and writer are resolved, so a failure while resolving them is
        // also suppressed.
        var suppression = SystemLogSuppression.Begin();

        try
        {
            // A fresh scope per batch, so the writer's scoped dependencies are resolved and released with it.
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<ISystemLogWriter>();

            await writer.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Deliberately swallowed: reporting the failure would feed it back into this queue.
        }
        finally
        {
            suppression?.Dispose();
        }
    }
}

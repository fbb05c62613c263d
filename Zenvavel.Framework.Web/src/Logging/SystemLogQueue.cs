using System.Threading.Channels;

using Microsoft.Extensions.Options;

using Zenvavel.Framework.Infrastructure.Logging;

namespace Zenvavel.Framework.Web.Logging;

/// <summary>
/// The in-process handoff for <see cref="Zenvavel.Framework.Infrastructure.Logging.SystemLog"/> records, as a bounded
/// <see cref="Channel{T}"/> with drop-oldest overflow and a lifetime drop counter.
/// </summary>
/// <param name="options">The framework options; read once for <see cref="SystemLogOptions.QueueCapacity"/>.</param>
/// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
/// <remarks>
/// <para>Drop-oldest — never block, never grow. This is a diagnostics queue: a slow store must degrade the
/// diagnostics (losing the oldest diagnostics) rather than the application (stalling the code that is writing),
/// and the drop is accounted for instead of silent.</para>
/// </remarks>
public sealed class SystemLogQueue
{
    /// <summary>
    /// Bounded with drop-oldest; capacity comes from options, clamped once at construction.
    /// </summary>
    private readonly Channel<SystemLog> _channel;
    private long _dropped;

    /// <summary>Initializes a new instance of the <see cref="SystemLogQueue"/> class.</summary>
    public SystemLogQueue(IOptions<SystemLogOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Clamped so a zero, negative or huge configured capacity still yields a usable bound: 50
        // becomes 100, 500000 becomes 200000.
        var capacity = Math.Clamp(options.Value.QueueCapacity, 100, 200000);

        // SingleReader matches the one writer service that drains it; SingleWriter is false
        // because any request thread may enqueue. The callback runs once per evicted item, so the
        // counter counts dropped entries, not failed writes.
        _channel = Channel.CreateBounded<SystemLog>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            },
            _ => Interlocked.Increment(ref _dropped));
    }

    /// <summary>The drain side — read by the single writer service; never write here.</summary>
    public ChannelReader<SystemLog> Reader => _channel.Reader;

    /// <summary>The entries dropped under overflow, since the process started — surfaced for support.</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Queues an entry for the writer. Never blocks, never throws for capacity.
    /// </summary>
    /// <remarks>
    /// Overflow is handled by the channel's drop-oldest policy.
    /// </remarks>
    public void Enqueue(SystemLog entry) => _channel.Writer.TryWrite(entry);
}

namespace Zenvavel.Framework.Infrastructure.Logging;

/// <summary>
/// Persists batches of captured log entries.
/// </summary>
public interface ISystemLogWriter
{
    /// <summary>
    /// Receives a whole batch per call, so one write may persist many entries.
    /// </summary>
    Task WriteAsync(IReadOnlyList<SystemLog> entries, CancellationToken cancellationToken = default);

    /// <summary>Deletes entries older than the given cut-off; returns the number removed.</summary>
    Task<int> PurgeAsync(DateTimeOffset olderThanUtc, CancellationToken cancellationToken = default);
}

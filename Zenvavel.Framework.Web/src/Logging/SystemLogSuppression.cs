namespace Zenvavel.Framework.Web.Logging;

/// <summary>
/// Per-async-context switch that stops the system-log sink from recording anything raised inside it — the
/// system-log store's escape hatch against writing to itself.
/// </summary>
/// <remarks>
/// <para>If the log store's own write fails and that failure is logged, the failure would be queued while a log is
/// being stored. This flag, set around the store write inside <see cref="SystemLogWriterService"/>, breaks that
/// loop — and it is an <see cref="AsyncLocal{T}"/> rather than a static, so a log raised by unrelated code elsewhere
/// in the process is not swallowed just because a write happens to be in flight on another task.</para>
/// </remarks>
public static class SystemLogSuppression
{
    private static readonly AsyncLocal<bool> Suppressed = new();

    /// <summary>Gets a value indicating whether the current async context is inside a suppressed region.</summary>
    public static bool IsSuppressed => Suppressed.Value;

    /// <summary>
    /// Suppresses the sink for the current async context until the returned scope is disposed.
    /// </summary>
    /// <remarks>
    /// Restores the previous value rather than unconditionally clearing, so a suppressed region nested inside
    /// another one does not lift the outer suppression when it ends.
    /// </remarks>
    public static IDisposable Begin() => new Scope();

    private sealed class Scope : IDisposable
    {
        private readonly bool _previous;

        public Scope()
        {
            _previous = Suppressed.Value;
            // Set after capturing the old value, so Dispose can restore exactly what was there.
            Suppressed.Value = true;
        }

        /// <summary>
        /// Restores the captured value instead of clearing it; a nested scope ending leaves an
        /// outer suppression in force.
        /// </summary>
        public void Dispose() => Suppressed.Value = _previous;
    }
}

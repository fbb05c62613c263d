/*
 * Turns log entries that SystemLogPolicy captures into SystemLog records carrying the current
 * request's path, method, user, address and trace ids, then passes them to SystemLogQueue. The
 * provider holds the shared services; each logger keeps only its category and reads them through
 * its owner. Entries inside a SystemLogSuppression region, and entries with neither message nor
 * exception, are dropped.
 */
using System.Diagnostics;
using System.Security.Claims;
using Zenvavel.Framework.Infrastructure.Logging;

namespace Zenvavel.Framework.Web.Logging;

/// <summary>
/// The system-log sink: every entry the <see cref="SystemLogPolicy"/> captures is turned into a
/// <see cref="SystemLog"/> record with its request's details and handed to the <see cref="SystemLogQueue"/>.
/// Nothing is captured inside a <see cref="SystemLogSuppression"/> region.
/// </summary>
[ProviderAlias("SystemLog")]
internal sealed class SystemLogLoggerProvider(
    SystemLogQueue queue,
    SystemLogPolicy policy,
    IHttpContextAccessor httpContextAccessor,
    TimeProvider time) : ILoggerProvider
{
    /// <summary>
    /// Primary-constructor parameters are not reachable from the nested logger class, so they are
    /// kept as fields it reads through owner.
    /// </summary>
    private readonly SystemLogQueue _queue = queue;
    private readonly SystemLogPolicy _policy = policy;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly TimeProvider _time = time;

    public ILogger CreateLogger(string categoryName) => new SystemLogLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class SystemLogLogger(SystemLogLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so scope state never reaches a record.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Suppression is checked first, so inside a region the policy is not consulted.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            !SystemLogSuppression.IsSuppressed && owner._policy.Captures(category, logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Log repeats the check because callers may call Log without asking IsEnabled.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            // An empty message with an exception is kept and takes the exception's message.
            if (string.IsNullOrEmpty(message) && exception is null)
            {
                return;
            }

            // Outside a request every request field stays null. UserId is set only when the
            // name-identifier claim parses as a Guid; a 300-character category keeps its first
            // 256.
            var http = owner._httpContextAccessor.HttpContext;
            var user = http?.User;
            var entry = new SystemLog
            {
                CreatedOnUtc = owner._time.GetUtcNow(),
                Level = (int)logLevel,
                Category = Truncate(category, 256)!,
                EventId = eventId.Id,
                EventName = Truncate(eventId.Name, 128),
                Message = Truncate(string.IsNullOrEmpty(message) ? exception!.Message : message, 4000)!,
                ExceptionType = Truncate(exception?.GetType().FullName, 256),
                Exception = exception?.ToString(),
                RequestPath = Truncate(http?.Request.Path.Value, 512),
                RequestMethod = Truncate(http?.Request.Method, 16),
                UserId = Guid.TryParse(user?.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : null,
                UserName = Truncate(user?.Identity?.IsAuthenticated == true ? user.Identity.Name : null, 256),
                IpAddress = Truncate(http?.Connection.RemoteIpAddress?.ToString(), 64),
                CorrelationId = Truncate(http?.TraceIdentifier, 128),
                TraceId = Truncate(Activity.Current?.TraceId.ToString(), 64),
                MachineName = Truncate(Environment.MachineName, 128),
            };

            owner._queue.Enqueue(entry);
        }

        // The store's column limits; longer values are cut rather than failing the write.
        private static string? Truncate(string? value, int length) =>
            value is null || value.Length <= length ? value : value[..length];
    }
}

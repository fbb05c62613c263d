using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Framework.Infrastructure.Messaging;

/// <summary>The older SMS seam's default while no SMS module is registered; it announces itself once in the log.</summary>
public sealed class LoggingSmsSender : ISmsSender
{
    public LoggingSmsSender(ILogger<LoggingSmsSender> logger)
        => logger.LogInformation("No SMS sender is registered; the logging SMS sender is in use.");
}

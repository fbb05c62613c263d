/*
 * Writes one ActivityLog row for each action a caller reports, stamping it with the current user,
 * the request details from IAuditContext and the clock's UTC time. Each call saves immediately
 * through SaveChangesAsync, so the row is stored even if the caller never saves. If the caller
 * shares the same context instance, that save also flushes the caller's other pending changes.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Platform.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Platform.Features.Audit.Services;

// Persists an ActivityLog row per explicitly-reported business action.
// Its own SaveChanges — activity logs are append-only.
internal sealed class ActivityLogger : IActivityLogger
{
    private readonly PlatformDbContext _dbContext;
    private readonly ICurrentUser _currentUser;
    private readonly IAuditContext _auditContext;
    private readonly IClock _clock;

    public ActivityLogger(
        PlatformDbContext dbContext,
        ICurrentUser currentUser,
        IAuditContext auditContext,
        IClock clock)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
        _auditContext = auditContext;
        _clock = clock;
    }

    public async Task LogAsync(
        string action,
        string? targetType = null,
        string? targetId = null,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty action throws before anything is added; target type, target id and
        // comment may be null.
        ArgumentException.ThrowIfNullOrEmpty(action);

        _dbContext.Set<ActivityLog>().Add(new ActivityLog
        {
            Action = action,
            TargetType = targetType,
            TargetId = targetId,
            Comment = comment,
            UserId = _currentUser.UserId,
            UserName = _currentUser.UserName,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            CorrelationId = _auditContext.CorrelationId,
            CreatedOnUtc = _clock.UtcNow,
        });

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}

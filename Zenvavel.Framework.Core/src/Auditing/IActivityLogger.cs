namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Writes the user-facing activity log: one entry per business action.</summary>
public interface IActivityLogger
{
    Task LogAsync(
        string action,
        string? targetType = null,
        string? targetId = null,
        string? comment = null,
        CancellationToken cancellationToken = default);
}

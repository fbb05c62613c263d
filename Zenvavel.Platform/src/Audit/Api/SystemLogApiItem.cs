/*
 * Immutable record carrying one system log entry's fields, including numeric and named level and
 * optional request context, for API responses.
 */
namespace Zenvavel.Platform.Features.Audit.Api;

public sealed record SystemLogApiItem(
    Guid Id,
    DateTimeOffset CreatedOnUtc,
    int Level,
    string LevelName,
    string Category,
    string Message,
    string? ExceptionType,
    string? RequestPath,
    string? RequestMethod,
    string? UserName,
    string? CorrelationId,
    bool HasDetail);

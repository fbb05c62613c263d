namespace Zenvavel.Platform.Features.Audit.Models;

/// <summary>
/// One row of the log, flattened to plain data for display.
/// </summary>
public sealed record SystemLogListItem
{
    /// <summary>Row identifier.</summary>
    public required Guid Id { get; init; }

    /// <summary>When the entry was captured, UTC.</summary>
    public required DateTimeOffset CreatedOnUtc { get; init; }

    /// <summary>The <c>LogLevel</c> ordinal.</summary>
    public required int Level { get; init; }

    /// <summary>Logger category.</summary>
    public required string Category { get; init; }

    /// <summary>The rendered message.</summary>
    public required string Message { get; init; }

    /// <summary>Event id.</summary>
    public int EventId { get; init; }

    /// <summary>Event name, when present.</summary>
    public string? EventName { get; init; }

    /// <summary>Exception type of the exception that accompanied the entry, when present.</summary>
    public string? ExceptionType { get; init; }

    /// <summary>The serialized exception and its inner exceptions.</summary>
    public string? Exception { get; init; }

    /// <summary>Request path, when captured.</summary>
    public string? RequestPath { get; init; }

    /// <summary>Request method, when captured.</summary>
    public string? RequestMethod { get; init; }

    /// <summary>The signed-in user, when there was one.</summary>
    public string? UserName { get; init; }

    /// <summary>Remote address, when captured.</summary>
    public string? IpAddress { get; init; }

    /// <summary>Correlation id.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>Distributed trace id.</summary>
    public string? TraceId { get; init; }

    /// <summary>Node that produced the entry.</summary>
    public string? MachineName { get; init; }

    /// <summary>The message on one line, shortened for the collapsed row.</summary>
    public string Summary
    {
        get
        {
            // Line breaks become spaces first, so the length check below counts the single-line
            // form.
            var flat = Message.ReplaceLineEndings(" ").Trim();

            // A flattened message of up to 180 characters shows whole; a 200-character one keeps
            // 180 characters plus an ellipsis, 181 in all.
            return flat.Length <= 180 ? flat : flat[..180] + "…";
        }
    }

    /// <summary>Whether the row has anything to expand into.</summary>
    public bool HasDetail => Exception is not null || Message.Length > 180 || Message.Contains('\n');
}

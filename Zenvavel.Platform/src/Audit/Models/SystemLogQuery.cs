using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Audit.Models;

/// <summary>The filter and paging the system-log page was served with – whatever the viewer typed, echoed back into the inputs
/// and the paging links so neither has to be rebuilt by hand.</summary>
public sealed record SystemLogQuery(
    int Page = 1,
    LogLevel? Level = null,
    string? Search = null,
    string? Category = null,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? ToUtc = null)
{
    /// <summary>Whether any filter is applied.</summary>
    public bool IsFiltered => Level is not null
        || !string.IsNullOrWhiteSpace(Search)
        || !string.IsNullOrWhiteSpace(Category)
        || FromUtc is not null
        || ToUtc is not null;
}

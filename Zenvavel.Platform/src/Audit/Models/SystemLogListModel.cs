using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Audit.Models;

/// <summary>What the system-log admin page renders.</summary>
public sealed class SystemLogListModel
{
    /// <summary>The filter the page was served with, echoed back so the inputs and the paging links reflect it.</summary>
    public required SystemLogQuery Query { get; init; }

    /// <summary>The rows for the current page.</summary>
    public required IReadOnlyList<SystemLogListItem> Items { get; init; }

    /// <summary>Current page.</summary>
    public required int Page { get; init; }

    /// <summary>Pages in the filtered set.</summary>
    public required int TotalPages { get; init; }

    /// <summary>Rows in the filtered set.</summary>
    public required int TotalCount { get; init; }

    /// <summary>Row counts per <c>LogLevel</c> ordinal, so the filter labels can show how much each level holds.</summary>
    public required IReadOnlyDictionary<int, int> Counts { get; init; }

    /// <summary>Distinct categories seen, for the category filter.</summary>
    public required IReadOnlyList<string> Categories { get; init; }

    /// <summary>The oldest stored timestamp, or <c>null</c> when there is none.</summary>
    public DateTimeOffset? OldestUtc { get; init; }

    /// <summary>Rows stored in the log.</summary>
    public int StoredCount { get; init; }

    /// <summary>Entries dropped before they were written.</summary>
    public long DroppedCount { get; init; }

    /// <summary>The minimum level capture will store right now.</summary>
    public required LogLevel MinimumLevel { get; init; }

    /// <summary>Whether capture is on.</summary>
    public required bool CaptureEnabled { get; init; }

    /// <summary>The retention window, in days.</summary>
    public required int RetentionDays { get; init; }

    /// <summary>Whether the viewer may manage the log.</summary>
    public required bool CanManage { get; init; }

    /// <summary>How many stored rows carry <paramref name="level"/>.</summary>
    public int CountFor(LogLevel level) => Counts.TryGetValue((int)level, out var count) ? count : 0;

    /// <summary>Rows per <c>LogLevel</c> ordinal, summed.</summary>
    public int TotalOfAllLevels => Counts.Values.Sum();
}

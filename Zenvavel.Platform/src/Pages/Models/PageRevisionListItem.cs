namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>
/// One persisted revision of a translation: when, by whom and why it was made, plus the
/// snapshot's title.
/// </summary>
public sealed record PageRevisionListItem(
    Guid Id,
    int Number,
    PageRevisionReason Reason,
    DateTimeOffset CreatedOnUtc,
    string CreatedBy,
    string Title,
    bool IsLatest);

/*
 * Summary row for a form list: identity, counts, enabled state, modification time.
 */
namespace Zenvavel.Platform.Features.Forms.Models;

public sealed record FormListItem(
    Guid Id,
    string Name,
    int FieldCount,
    int SubmissionCount,
    bool IsEnabled,
    DateTimeOffset ModifiedOnUtc);

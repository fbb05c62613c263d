/*
 * Immutable record of one page's list-row fields, typed with the domain's PageStatus and
 * PageVisibility.
 */
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>
/// AuthorDisplayName and ScheduledForUtc are nullable, while ActivityOnUtc always has a value.
/// </summary>
public sealed record PageListItem(
    Guid Id,
    Guid TranslationId,
    string RowVersion,
    string Title,
    string Slug,
    PageStatus Status,
    PageVisibility Visibility,
    Guid AuthorId,
    string? AuthorDisplayName,
    bool AllowComments,
    bool UsesBuilder,
    bool UseBlankCanvas,
    int CommentCount,
    DateTimeOffset? ScheduledForUtc,
    DateTimeOffset ActivityOnUtc,
    bool IsDeleted);

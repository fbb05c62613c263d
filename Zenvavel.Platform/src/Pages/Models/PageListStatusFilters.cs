/*
 * Maps the status value from the list tab links to a domain status filter.
 */
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>Tab URL values mapped to domain status filters. Omit <c>status</c> for All.</summary>
public static class PageListStatusFilters
{
    public const string Published = "published";
    public const string Draft = "draft";
    public const string PendingReview = "pending";
    public const string Scheduled = "scheduled";
    public const string Private = "private";
    public const string Trash = "trash";

    /// <summary>
    /// Lower-cases first, so "Draft" and "DRAFT" both give PageStatus.Draft; null, unknown values,
    /// "private" and "trash" all give null.
    /// </summary>
    public static PageStatus? Parse(string? value) =>
        value?.ToLowerInvariant() switch
        {
            Published => PageStatus.Published,
            Draft => PageStatus.Draft,
            PendingReview => PageStatus.PendingReview,
            Scheduled => PageStatus.Scheduled,
            _ => null
        };
}

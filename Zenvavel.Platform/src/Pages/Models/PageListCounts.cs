/*
 * Immutable record holding seven integer totals, one per page list category.
 */
namespace Zenvavel.Platform.Features.Pages.Models;

public sealed record PageListCounts(
    int All,
    int Published,
    int Draft,
    int PendingReview,
    int Scheduled,
    int Private,
    int Trash);

/*
 * Bundles one page of list results with its counts, the active search, status, author and sort
 * settings, the author choices and front and posts page ids, and flags that decide which list
 * controls are shown. Every value is set once at creation, and Pages and Counts must always be
 * supplied.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Models;

public sealed class PageIndexModel
{
    public required PagedResult<PageListItem> Pages { get; init; }

    public required PageListCounts Counts { get; init; }

    public string? Search { get; init; }

    public string? Status { get; init; }

    public Guid? AuthorId { get; init; }

    public string? Sort { get; init; }

    public bool SortDescending { get; init; }

    public bool CanAssignAuthor { get; init; }

    public IReadOnlyList<UserDirectoryEntry> Authors { get; init; } = Array.Empty<UserDirectoryEntry>();

    public bool CanPublish { get; init; }

    public Guid? FrontPageId { get; init; }

    public Guid? PostsPageId { get; init; }

    /// <summary>
    /// Compares case-insensitively, so a status of "Trash" or "TRASH" also marks the trash view.
    /// </summary>
    public bool IsTrash => string.Equals(Status, "trash", StringComparison.OrdinalIgnoreCase);
}

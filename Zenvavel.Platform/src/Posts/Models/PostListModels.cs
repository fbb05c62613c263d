/*
 * Defines the view and form models for a post list screen: one row per post translation,
 * per-filter counts, the index page with its current filters, sort and permissions, plus
 * quick-edit and bulk-action forms. It also holds the status filter strings and a parser that maps
 * some of them to workflow statuses.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>
/// Each row carries both the post Id and its TranslationId, with RowVersion kept as a string.
/// </summary>
public sealed record PostListItem(
    Guid Id,
    Guid TranslationId,
    string RowVersion,
    string PostType,
    string PostTypeDisplayName,
    string RoutePrefix,
    string Title,
    string Slug,
    PostStatus Status,
    PostVisibility Visibility,
    Guid AuthorId,
    string AuthorDisplayName,
    string Format,
    bool IsSticky,
    bool AllowComments,
    DateTimeOffset? ScheduledForUtc,
    DateTimeOffset ActivityOnUtc,
    bool IsDeleted,
    IReadOnlyList<ContentTermInfo> Terms,
    IReadOnlySet<string> TaxonomySystemNames);

/// <summary>
/// One count for each filter in PostListStatusFilters, plus All.
/// </summary>
public sealed record PostListCounts(
    int All,
    int Published,
    int Draft,
    int PendingReview,
    int Scheduled,
    int Private,
    int Trash);

public sealed class PostIndexModel
{
    public required PagedResult<PostListItem> Posts { get; init; }

    public required PostListCounts Counts { get; init; }

    public IReadOnlyList<PostTypeOption> PostTypes { get; init; } = Array.Empty<PostTypeOption>();

    public IReadOnlyList<UserDirectoryEntry> Authors { get; init; } = Array.Empty<UserDirectoryEntry>();

    public IReadOnlyList<ContentTermInfo> Categories { get; init; } = Array.Empty<ContentTermInfo>();

    public IReadOnlyList<ContentTermInfo> Tags { get; init; } = Array.Empty<ContentTermInfo>();

    public string? Search { get; init; }

    public string? PostType { get; init; }

    /// <summary>Official filter value (<see cref="PostListStatusFilters"/>), not the workflow status.</summary>
    public string? Status { get; init; }

    /// <summary>
    /// The comparison ignores case, so "Trash" or "TRASH" also counts; a null Status gives false.
    /// </summary>
    public bool IsTrash => string.Equals(Status, PostListStatusFilters.Trash, StringComparison.OrdinalIgnoreCase);

    public Guid? AuthorId { get; init; }

    public Guid? CategoryId { get; init; }

    public Guid? TagId { get; init; }

    public string? Sort { get; init; }

    public bool SortDescending { get; init; }

    public bool CanAssignAuthor { get; init; }

    public bool CanPublish { get; init; }
}

public sealed class PostQuickEditModel
{
    public Guid Id { get; set; }

    public Guid TranslationId { get; set; }

    /// <summary>
    /// Defaults to an empty string, so a form that omits it fails the Required check.
    /// </summary>
    [Required]
    public string RowVersion { get; set; } = string.Empty;

    [StringLength(400)]
    public string? Title { get; set; }

    [StringLength(400)]
    public string? Slug { get; set; }

    public Guid AuthorId { get; set; }

    [StringLength(64)]
    public string Format { get; set; } = "standard";

    public PostStatus Status { get; set; }

    /// <summary>
    /// Kept as raw text of at most 32 characters; nothing in this model parses it into a date.
    /// </summary>
    [StringLength(32)]
    public string? ScheduledAtLocal { get; set; }

    public PostVisibility Visibility { get; set; }

    public bool IsSticky { get; set; }

    public bool AllowComments { get; set; }

    /// <summary>
    /// Tags arrive as one string of up to 2000 characters, while categories come as a list of ids.
    /// </summary>
    [StringLength(2000)]
    public string? Tags { get; set; }

    public List<Guid> CategoryIds { get; set; } = new();

    public string? ReturnUrl { get; set; }
}

public sealed class PostBulkActionModel
{
    [Required]
    [StringLength(32)]
    public string Action { get; set; } = string.Empty;

    public List<Guid> Ids { get; set; } = new();

    public string? ReturnUrl { get; set; }
}

public static class PostListStatusFilters
{
    public const string Published = "published";
    public const string Draft = "draft";
    public const string PendingReview = "pending";
    public const string Scheduled = "scheduled";
    public const string Private = "private";
    public const string Trash = "trash";

    /// <summary>
    /// The input is lowercased with the invariant culture first, so "Published" gives
    /// PostStatus.Published. "private", "trash", null and any unknown value all give null, so
    /// callers must handle those two filters apart from the workflow statuses.
    /// </summary>
    public static PostStatus? Parse(string? value) =>
        value?.ToLowerInvariant() switch
        {
            Published => PostStatus.Published,
            Draft => PostStatus.Draft,
            PendingReview => PostStatus.PendingReview,
            Scheduled => PostStatus.Scheduled,
            _ => null
        };
}

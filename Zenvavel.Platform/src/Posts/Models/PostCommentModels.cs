/*
 * Shapes post comments for a public submit form, for the admin list and for bulk actions. Length
 * and required limits are data annotations, so they take effect only when a validator checks the
 * bound input. The admin model carries one page of rows, the total behind them and counts for each
 * status.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Models;

public sealed class PostCommentInput
{
    public Guid? ParentId { get; set; }

    [StringLength(160)]
    public string? AuthorName { get; set; }

    [StringLength(256)]
    public string? AuthorEmail { get; set; }

    [StringLength(1000)]
    public string? AuthorWebsite { get; set; }

    [Required, StringLength(5000)]
    public string Body { get; set; } = string.Empty;

    /// <summary>Honeypot input.</summary>
    [StringLength(200)]
    public string? ZenvavelCommentHp { get; set; }
}

public sealed record PostCommentSubmitResult(
    PostCommentStatus Status,
    string Message,
    bool IsSilentSpam = false);

public sealed record PostCommentAdminItem(
    Guid Id,
    string ContentType,
    Guid PostId,
    string PostTitle,
    string PostUrl,
    Guid? ParentId,
    string? AuthorName,
    string? AuthorEmail,
    string? AuthorWebsite,
    string Body,
    PostCommentStatus Status,
    DateTimeOffset CreatedOnUtc,
    byte[] RowVersion);

public sealed record PostCommentCounts(int All, int Pending, int Approved, int Spam, int Trash);

public sealed class PostCommentsAdminModel
{
    public string? ContentType { get; init; }

    public string? Search { get; init; }

    public string Status { get; init; } = "all";

    public int Page { get; init; } = 1;

    public int PageSize { get; init; } = 30;

    public int TotalCount { get; init; }

    /// <summary>
    /// Rounds up so a partial last page counts, for example 61 comments at 30 per page gives
    /// ceil(2.03) = 3. A zero or negative PageSize gives 0 instead of dividing by zero.
    /// </summary>
    public int TotalPages => PageSize <= 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public PostCommentCounts Counts { get; init; } = new(0, 0, 0, 0, 0);

    public IReadOnlyList<PostCommentAdminItem> Items { get; init; } = Array.Empty<PostCommentAdminItem>();

    public string EditCulture { get; init; } = string.Empty;

    public IReadOnlyList<PostTranslationTab> Languages { get; init; } = Array.Empty<PostTranslationTab>();
}

public sealed class PostCommentBulkInput
{
    [Required, StringLength(32)]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a request with no ids yields an empty collection rather than
    /// null.
    /// </summary>
    public List<Guid> Ids { get; set; } = [];

    [StringLength(16)]
    public string? Culture { get; set; }
}

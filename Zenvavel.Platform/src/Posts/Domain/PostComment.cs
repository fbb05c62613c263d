/*
 * Holds one reader comment as a site-scoped, audited entity. ContentId with ContentType, which
 * defaults to "post", points at the item commented on. Culture ties the comment to one language.
 * ParentId, with the Parent navigation, links a reply to the comment it answers.
 */
using System;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>A comment on post content, keyed by content-id + culture (language-independent
/// container + per-culture body). One-level threading via ParentId; hard language
/// partitioning via Culture.</summary>
[AuditedEntity]
public sealed class PostComment : Entity, ISiteScoped
{
    public Guid ContentId { get; set; }
    public string ContentType { get; set; } = "post";
    public required string Culture { get; set; }
    /// <summary>
    /// Null marks a top-level comment; a value names the comment being replied to, which is
    /// reachable through Parent.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Guid? AuthorUserId { get; set; }
    public required string AuthorName { get; set; }

    [AuditMask] public string? AuthorEmail { get; set; }
    [AuditIgnore] public string? AuthorEmailHash { get; set; }

    public string? AuthorWebsite { get; set; }
    public required string Body { get; set; }
    public PostCommentStatus Status { get; set; }

    [AuditIgnore] public string? IpHash { get; set; }
    [AuditIgnore] public string? UserAgent { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public DateTimeOffset? ModeratedOnUtc { get; set; }
    public Guid? ModeratedById { get; set; }

    [AuditIgnore] public byte[] RowVersion { get; set; } = [];

    public PostComment? Parent { get; set; }
}

using System;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>One row in the post revision history list.</summary>
public sealed record PostRevisionListItem(
    Guid Id,
    int Number,
    PostRevisionReason Reason,
    DateTimeOffset CreatedOnUtc,
    string? CreatedBy,
    string Title,
    bool IsLatest);

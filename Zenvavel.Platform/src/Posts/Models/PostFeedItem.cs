using System;
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>One feed entry (one translation = one entry).</summary>
public sealed record PostFeedItem(
    Guid Id,
    string Title,
    string Url,
    string? SummaryHtml,
    string? ContentHtml,
    string? AuthorName,
    DateTimeOffset PublishedOnUtc,
    DateTimeOffset ModifiedOnUtc,
    IReadOnlyList<string> Categories);

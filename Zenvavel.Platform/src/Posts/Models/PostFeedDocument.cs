using System;
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>The protocol-agnostic feed document.</summary>
public sealed record PostFeedDocument(
    string Title,
    string Description,
    string HomeUrl,
    string FeedUrl,
    string Language,
    IReadOnlyList<PostFeedItem> Items,
    DateTimeOffset LastModifiedUtc,
    string ETag);

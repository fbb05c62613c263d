/*
 * Wraps a page builder document with a flag for full cacheability and its cache tags.
 */
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record CachedPageBuilderDocument(
    PageBuilderDocument Document,
    bool IsFullyCacheable,
    IReadOnlyList<string> CacheTags);

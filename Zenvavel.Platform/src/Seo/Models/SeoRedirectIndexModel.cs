/*
 * View data for the redirect list: one page of rules plus the current search term.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Platform.Features.Seo.Models;

public sealed class SeoRedirectIndexModel
{
    public required PagedResult<SeoRedirectListItem> Items { get; init; }

    public string? Search { get; init; }
}

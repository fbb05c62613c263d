/*
 * One row of the redirect list, with its creation time and optional last-modified time.
 */
namespace Zenvavel.Platform.Features.Seo.Models;

public sealed record SeoRedirectListItem(
    Guid Id,
    string FromPath,
    string ToPath,
    bool IsPermanent,
    bool PreserveQueryString,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? ModifiedOnUtc);

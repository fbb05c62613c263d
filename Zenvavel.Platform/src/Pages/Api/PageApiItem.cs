/*
 * Carries a page's id, title, slug and optional publish time.
 */
namespace Zenvavel.Platform.Features.Pages.Api;

public sealed record PageApiItem(Guid Id, string Title, string Slug, DateTimeOffset? PublishedOnUtc);

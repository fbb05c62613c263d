/*
 * A sitemap source option shown to admins and passed to views under ViewDataKey.
 */
namespace Zenvavel.Platform.Features.Seo.Models;

public sealed record SitemapSourceOption(
    string Key,
    string DisplayName,
    string? Description,
    bool Enabled,
    bool CanDisable)
{
    public const string ViewDataKey = "SitemapSources";
}

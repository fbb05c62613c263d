namespace Zenvavel.Framework.Core.Seo;

/// <summary>A language version of a sitemap URL.</summary>
public sealed record SitemapAlternate(string Culture, string Path);

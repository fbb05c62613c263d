namespace Zenvavel.Framework.Core.Seo;

/// <summary>A language version of the current page (hreflang); <paramref name="IsDefault"/> also makes it x-default.</summary>
public sealed record SeoAlternateLink(string Culture, string Path, bool IsDefault = false);

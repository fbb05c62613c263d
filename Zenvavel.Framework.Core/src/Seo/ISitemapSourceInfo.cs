namespace Zenvavel.Framework.Core.Seo;

/// <summary>Optionally implemented by an <see cref="ISitemapProvider"/> to describe itself in the SEO settings.</summary>
public interface ISitemapSourceInfo
{
    string? DisplayName { get; }

    string? Description { get; }

    /// <summary>Whether the administrator may switch the source off.</summary>
    bool CanDisable { get; }
}

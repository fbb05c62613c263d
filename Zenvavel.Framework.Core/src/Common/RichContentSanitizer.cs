using System.Diagnostics.CodeAnalysis;
using Ganss.Xss;

namespace Zenvavel.Framework.Core.Common;

/// <summary>
/// Cleans the HTML of rich content (page and post bodies, excerpts, form texts) of anything that
/// can run script, keeping the markup an editor produces. One parser is reused; Sanitize is safe
/// for concurrent use.
/// </summary>
public sealed class RichContentSanitizer
{
    private readonly HtmlSanitizer sanitizer = new();

    /// <summary>The cleaned HTML; null stays null.</summary>
    [return: NotNullIfNotNull(nameof(html))]
    public string? Sanitize(string? html) => html is null ? null : sanitizer.Sanitize(html);
}

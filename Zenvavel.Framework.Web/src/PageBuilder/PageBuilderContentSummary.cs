namespace Zenvavel.Framework.Web.PageBuilder;

/// <summary>Derived, searchable characteristics of one content version.</summary>
public sealed record PageBuilderContentSummary
{
    /// <summary>Gets the document markup converted to plain text, preserving block breaks.</summary>
    public string PlainText { get; init; } = string.Empty;

    /// <summary>Gets the visible heading text in document order.</summary>
    public IReadOnlyList<string> Headings { get; init; } = [];

    /// <summary>Gets the image sources in document order; the first is the representative image.</summary>
    public IReadOnlyList<string> ImageUrls { get; init; } = [];

    /// <summary>Gets the in-site links in document order.</summary>
    public IReadOnlyList<string> InternalLinks { get; init; } = [];

    /// <summary>Gets the off-site links in document order.</summary>
    public IReadOnlyList<string> ExternalLinks { get; init; } = [];

    /// <summary>Gets the visible word count.</summary>
    public int WordCount { get; init; }

    /// <summary>Gets the number of embedded images.</summary>
    public int ImageCount { get; init; }

    /// <summary>Gets the number of embedded images without a text alternative.</summary>
    public int ImagesWithoutAlt { get; init; }

    /// <summary>Gets the number of embedded widgets.</summary>
    public int WidgetCount { get; init; }

    /// <summary>Gets the representative image, when the document has one.</summary>
    public string? ImageUrl => ImageUrls.Count > 0 ? ImageUrls[0] : null;
}

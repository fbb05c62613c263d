namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>A piece of public content text on its way to the page.</summary>
public abstract class ContentTextFilter<TValue>(TValue value, string contentType, Guid contentId, string culture)
    : ValueFilter<TValue>(value)
{
    /// <summary>"post", "page", ...</summary>
    public string ContentType { get; } = contentType;

    public Guid ContentId { get; } = contentId;

    public string Culture { get; } = culture;

    public bool IsPreview { get; init; }

    /// <summary>The result may be cached and shown to other visitors.</summary>
    public bool CanCache { get; init; }
}

public sealed class ContentTitleFilter(string value, string contentType, Guid contentId, string culture)
    : ContentTextFilter<string>(value, contentType, contentId, culture);

public sealed class ContentBodyFilter(string value, string contentType, Guid contentId, string culture)
    : ContentTextFilter<string>(value, contentType, contentId, culture);

public sealed class ContentExcerptFilter(string? value, string contentType, Guid contentId, string culture)
    : ContentTextFilter<string?>(value, contentType, contentId, culture);

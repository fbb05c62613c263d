namespace Zenvavel.Framework.Core.Guides;

/// <summary>A published guide as the guide service returns it.</summary>
public sealed record GuideArticle
{
    /// <summary>
    /// Key and Title default to empty strings, and Blocks to an empty list.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string? Summary { get; init; }

    public int? EstimatedMinutes { get; init; }

    public DateTime? UpdatedAtUtc { get; init; }

    public string? Revision { get; init; }

    public IReadOnlyList<GuideBlock> Blocks { get; init; } = [];
}

namespace Zenvavel.Framework.Core.Guides;

/// <summary>A published guide as the guide service returns it.</summary>
public sealed record GuideArticle
{
    public string Key { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string? Summary { get; init; }

    public int? EstimatedMinutes { get; init; }

    public DateTime? UpdatedAtUtc { get; init; }

    public string? Revision { get; init; }

    public IReadOnlyList<GuideBlock> Blocks { get; init; } = [];
}

/// <summary>One block of a guide; Type is heading, paragraph, image, video, note, list, steps, code or divider.</summary>
public sealed record GuideBlock
{
    public string? Type { get; init; }

    public string? Text { get; init; }

    public string? Html { get; init; }

    public string? Title { get; init; }

    public int Level { get; init; }

    public Guid? AssetId { get; init; }

    public Guid? PosterAssetId { get; init; }

    public string? Alt { get; init; }

    public string? Caption { get; init; }

    public string? Tone { get; init; }

    public string? Language { get; init; }

    public bool Ordered { get; init; }

    public IReadOnlyList<GuideBlock>? Items { get; init; }
}

/// <summary>A guide rendered to HTML with its heading outline.</summary>
public sealed record RenderedGuide(string Html, IReadOnlyList<GuideOutlineEntry> Outline);

public sealed record GuideOutlineEntry(string Id, string Text, int Level);

/// <summary>One published guide in the service's index; Revision changes with each publication.</summary>
public sealed record GuideIndexEntry(string Key, string Revision);

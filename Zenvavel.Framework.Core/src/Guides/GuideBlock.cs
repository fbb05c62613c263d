namespace Zenvavel.Framework.Core.Guides;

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

namespace Zenvavel.Framework.Core.Guides;

/// <summary>A help topic a screen declares, addressed by its dotted key.</summary>
public sealed record GuideTopic
{
    public required string Key { get; init; }

    public required string Title { get; init; }

    public GuideAudience Audience { get; init; }

    public string? Group { get; init; }

    public string? Description { get; init; }

    /// <summary>Which module declared the topic.</summary>
    public string? Owner { get; init; }
}

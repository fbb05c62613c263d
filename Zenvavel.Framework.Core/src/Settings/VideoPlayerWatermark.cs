namespace Zenvavel.Framework.Core.Settings;

/// <summary>The watermark drawn over the video: expanded text and/or an image.</summary>
public sealed record VideoPlayerWatermark
{
    public string Text { get; init; } = string.Empty;

    public string? ImageUrl { get; init; }

    public string? Position { get; init; }

    public double Opacity { get; init; }

    public int ScalePercent { get; init; }

    public int MarginPercent { get; init; }

    public int Rotation { get; init; }

    /// <summary>Zero keeps the watermark in place.</summary>
    public int MoveIntervalSeconds { get; init; }

    public int FontSize { get; init; }

    public string? Color { get; init; }
}

namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>The single source a player plays when it has no endpoints to ask.</summary>
public sealed record VideoPlayerSourceRef
{
    public required string Url { get; init; }

    public required string Format { get; init; }

    /// <summary>The MIME type, when known.</summary>
    public string? Type { get; init; }
}

/// <summary>How the player follows a live stream.</summary>
public sealed record VideoPlayerLiveOptions
{
    /// <summary>How many seconds behind the live edge still count as live.</summary>
    public int EdgeTolerance { get; init; }

    /// <summary>How many times a dropped live stream is reconnected.</summary>
    public int ReconnectMax { get; init; }

    public bool LowLatency { get; init; }

    /// <summary>Whether the viewer may seek back into the live window.</summary>
    public bool Dvr { get; init; }
}

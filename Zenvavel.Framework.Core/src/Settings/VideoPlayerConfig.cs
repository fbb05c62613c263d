using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Media.Player;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>Everything the client-side player needs for one video, serialized into the page.</summary>
public sealed record VideoPlayerConfig
{
    public required string VideoId { get; init; }

    /// <summary><c>vod</c> or <c>live</c>.</summary>
    public required string Kind { get; init; }

    public string? Format { get; init; }

    /// <summary>The single source, when the request gives a URL and no endpoints.</summary>
    public VideoPlayerSourceRef? Source { get; init; }

    public string? Poster { get; init; }

    public string? Title { get; init; }

    public double? Duration { get; init; }

    public JsonNode? TextTracks { get; init; }

    public JsonNode? Sources { get; init; }

    public JsonNode? Preview { get; init; }

    /// <summary>Interface strings that differ from the player's built-in ones, keyed by name.</summary>
    public IReadOnlyDictionary<string, string>? Strings { get; init; }

    public required string Lang { get; init; }

    /// <summary><c>rtl</c> or <c>ltr</c>.</summary>
    public required string Direction { get; init; }

    public required VideoPlayerOptions Options { get; init; }

    public JsonNode? Endpoints { get; init; }
}

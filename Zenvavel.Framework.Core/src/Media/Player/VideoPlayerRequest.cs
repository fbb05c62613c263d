using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>One video to play: what it is and how this placement overrides the site's player settings.</summary>
public sealed record VideoPlayerRequest
{
    /// <summary>A stable id for remembering the playback position; taken from the URL when unset.</summary>
    public string? Id { get; init; }

    public string? Url { get; init; }

    /// <summary>The stream format; worked out from the URL when unset.</summary>
    public string? Format { get; init; }

    /// <summary>"live" for a live stream; anything else is on demand.</summary>
    public string? Kind { get; init; }

    /// <summary>The MIME type of <see cref="Url"/>.</summary>
    public string? ContentType { get; init; }

    public string? Poster { get; init; }

    public string? Title { get; init; }

    /// <summary>Length in seconds, when known ahead of loading.</summary>
    public double? Duration { get; init; }

    /// <summary>Caption and chapter tracks, passed to the player as they are.</summary>
    public JsonNode? TextTracks { get; init; }

    /// <summary>Alternative sources (a quality ladder), passed to the player as they are.</summary>
    public JsonNode? Sources { get; init; }

    /// <summary>Seek-preview thumbnails, passed to the player as they are.</summary>
    public JsonNode? Preview { get; init; }

    /// <summary>"16:9"; the site's default when unset.</summary>
    public string? AspectRatio { get; init; }

    public VideoPlayerOverrides Overrides { get; init; } = new();

    /// <summary>The URLs the player asks for its sources; replaces <see cref="Url"/> as the source.</summary>
    public JsonNode? Endpoints { get; init; }
}

/*
 * Has the same seventeen member names as VideoPlayerChrome, each made nullable. A new instance has
 * every member null and so changes nothing. Only members set to true or false differ from the
 * defaults.
 */
namespace Zenvavel.Framework.Core.Settings;

/// <summary>Per-embed changes to <see cref="VideoPlayerChrome"/>; null keeps the site default.</summary>
public sealed record VideoPlayerChromeOverrides
{
    public bool? Controls { get; init; }

    public bool? Play { get; init; }

    public bool? BigPlay { get; init; }

    public bool? Timeline { get; init; }

    public bool? Seek { get; init; }

    public bool? Time { get; init; }

    public bool? Volume { get; init; }

    public bool? Captions { get; init; }

    public bool? Settings { get; init; }

    public bool? Speed { get; init; }

    public bool? Quality { get; init; }

    public bool? Fit { get; init; }

    public bool? Ambient { get; init; }

    public bool? Stats { get; init; }

    public bool? Shortcuts { get; init; }

    public bool? Fullscreen { get; init; }

    public bool? LiveBadge { get; init; }
}

using Zenvavel.Framework.Core.Media;

namespace Zenvavel.Platform.Features.Media.Toolchain.Models;

/// <summary>
/// Everything the toolchain settings page needs: the saved settings,
/// what the toolchain reports about itself, and where the effective
/// ffmpeg path came from.
/// </summary>
public sealed class MediaToolchainViewModel
{
    public required MediaToolchainSettings Settings { get; init; }

    public required MediaToolchainInfo Info { get; init; }

    public required MediaToolchainPathOrigin Origin { get; init; }

    public string? ConfiguredFfmpegPath { get; init; }

    public bool DisabledByConfiguration { get; init; }

    /// <summary>
    /// The self-test encodes with H.264 and AAC, so both libx264 and aac must be reported for this
    /// to be true.
    /// </summary>
    public bool HasRequiredEncoders => Info.Supports("libx264") && Info.Supports("aac");

    public IReadOnlyList<string> AllowedRoots { get; init; } = [];
}

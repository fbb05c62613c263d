namespace Zenvavel.Framework.Core.Media;

/// <summary>The toolchain as found: where the binaries are, which version and which encoders it has.</summary>
public sealed record MediaToolchainInfo
{
    public bool IsAvailable { get; init; }

    public string? FfmpegPath { get; init; }

    public string? FfprobePath { get; init; }

    public string? Version { get; init; }

    /// <summary>Why the toolchain is not available; <c>null</c> when it is.</summary>
    public string? Unavailable { get; init; }

    /// <summary>The encoder names ffmpeg reports, e.g. "libx264", "aac".</summary>
    public IReadOnlySet<string> Encoders { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the toolchain is available and has the encoder, named without regard to case.</summary>
    public bool Supports(string encoder) =>
        IsAvailable && Encoders.Any(name => string.Equals(name, encoder, StringComparison.OrdinalIgnoreCase));
}

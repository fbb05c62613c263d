namespace Zenvavel.Framework.Core.Settings;

/// <summary>The media tools whose paths are configured.</summary>
public enum MediaToolchainBinary
{
    Ffmpeg,
    Ffprobe
}

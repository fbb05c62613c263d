namespace Zenvavel.Platform.Features.Media.Toolchain.Models;

/// <summary>How a toolchain executable path was determined.</summary>
public enum MediaToolchainPathOrigin
{
    /// <summary>Detected by scanning well-known installation locations and the system path.</summary>
    Detected = 0,

    /// <summary>Recorded from an administrator's previous panel change.</summary>
    Panel = 1,

    /// <summary>From the structured configuration file.</summary>
    Configuration = 2,
}

using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Media;

/// <summary>The toolchain paths set in the admin panel; blank means found from configuration or the PATH.</summary>
public sealed class MediaToolchainSettings : ISettings
{
    public static string SettingsKey => "media.toolchain";

    [Display(Name = "مسیر ffmpeg")]
    public string? FfmpegPath { get; set; }

    [Display(Name = "مسیر ffprobe")]
    public string? FfprobePath { get; set; }
}

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>Cache tags used by the settings services.</summary>
internal static class SettingsCacheTags
{
    /// <summary>Invalidates cached setting lists and their string projections.</summary>
    public const string All = "zenvavel-settings";
}
